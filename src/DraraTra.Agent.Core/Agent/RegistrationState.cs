namespace DraraTra.Agent.Core.Agent;

public enum RegistrationState
{
    Unregistered,
    Pending,
    Active
}
