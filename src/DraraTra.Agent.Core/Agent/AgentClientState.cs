/*
 * Immutable value record pairing a registration state with an optional pending identifier that
 * defaults to null.
 */
namespace DraraTra.Agent.Core.Agent;

public sealed record AgentClientState(
    RegistrationState State,
    string? PendingId = null
);
