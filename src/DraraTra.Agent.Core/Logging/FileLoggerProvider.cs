/*
 * Creates loggers that share one writer and one current options object. UpdateOptions swaps that
 * object under a lock, and existing loggers see it on their next call.
 */
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Core.Logging;

internal sealed class FileLoggerProvider : ILoggerProvider
{
    private FileLoggerOptions _options;
    private readonly FileLogWriter _writer;
    private readonly object _gate = new();

    public FileLoggerProvider(FileLoggerOptions options)
    {
        _options = options;
        _writer = new FileLogWriter(() => _options);
    }

    public void UpdateOptions(FileLoggerOptions options)
    {
        lock (_gate)
            _options = options;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(categoryName, () =>
        {
            lock (_gate)
                return _options;
        }, _writer);
    }

    /// <summary>
    /// Closes the shared file. A later write through an existing logger would open the file again.
    /// </summary>
    public void Dispose() => _writer.Dispose();
}
