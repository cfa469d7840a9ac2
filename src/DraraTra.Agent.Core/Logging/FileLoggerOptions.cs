/*
 * Defaults: agent.log, Information and above, daily rolling, rolled files kept 14 days.
 */
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Core.Logging;

public sealed class FileLoggerOptions
{
    public string LogFilePath { get; set; } = "agent.log";
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;
    public FileRollingMode RollingMode { get; set; } = FileRollingMode.Daily;
    public int RetainDays { get; set; } = 14;
}
