namespace DraraTra.Agent.Core.Logging;

public enum FileRollingMode
{
    None,
    Hourly,
    Daily
}
