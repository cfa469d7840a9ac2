/*
 * Logger that turns each enabled entry into one line holding an ISO 8601 UTC timestamp, the level,
 * the category and the message, plus the exception on following lines. It passes that line to the
 * shared writer, and it reads the minimum level from the options on every call.
 */
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Core.Logging;

internal sealed class FileLogger : ILogger
{
    private readonly string _category;
    private readonly Func<FileLoggerOptions> _getOptions;
    private readonly FileLogWriter _writer;

    public FileLogger(string category, Func<FileLoggerOptions> getOptions, FileLogWriter writer)
    {
        _category = category;
        _getOptions = getOptions;
        _writer = writer;
    }

    /// <summary>
    /// Scopes are not supported, and returning null means scope data never appears in the output.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel >= _getOptions().MinimumLevel;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        var message = formatter(state, exception);
        var line = $"{DateTime.UtcNow:O} [{logLevel}] {_category}: {message}" +
                   (exception is null ? "" : $"{Environment.NewLine}{exception}");

        _writer.WriteLine(line);
    }
}
