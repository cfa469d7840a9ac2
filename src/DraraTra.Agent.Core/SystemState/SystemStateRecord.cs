/*
 * Immutable value record tying a system state type to a timestamp and details of any object type.
 */
namespace DraraTra.Agent.Core.SystemState;

public sealed record SystemStateRecord(
    DateTimeOffset TimestampUtc,
    SystemStateType StateType,
    object Details
);
