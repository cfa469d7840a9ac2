using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Windows.Logging;

/// <summary>
/// Writes one line per log entry into the UI log store.
/// </summary>
public sealed class UiLogLoggerProvider(UiLogStore store) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new UiLogLogger(store);

    public void Dispose()
    {
    }

    private sealed class UiLogLogger(UiLogStore store) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            store.Add($"{DateTime.Now:HH:mm:ss} [{logLevel}] {formatter(state, exception)}" +
                      (exception is null ? "" : $" ({exception.Message})"));
        }
    }
}
