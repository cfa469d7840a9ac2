namespace DraraTra.Agent.Core.SystemState;

public enum SystemStateType
{
    Startup,
    Shutdown,
    Lock,
    Unlock,
    Suspend,
    Resume
}
