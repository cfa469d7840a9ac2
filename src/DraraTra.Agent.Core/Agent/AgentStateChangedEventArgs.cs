/*
 * Event data carrying one AgentClientState value to state change handlers.
 */
namespace DraraTra.Agent.Core.Agent;

public sealed class AgentStateChangedEventArgs(AgentClientState state) : EventArgs
{
    public AgentClientState State { get; } = state;
}
