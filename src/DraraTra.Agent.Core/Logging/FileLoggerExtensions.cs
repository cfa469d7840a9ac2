/*
 * Builds the options once through the caller's callback and registers them as a singleton, then
 * adds a provider that resolves that same instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Core.Logging;

public static class FileLoggerExtensions
{
    public static ILoggingBuilder AddDraraTraFileLogger(this ILoggingBuilder builder, Action<FileLoggerOptions> configure)
    {
        var opts = new FileLoggerOptions();
        configure(opts);

        builder.Services.AddSingleton(opts);
        builder.Services.AddSingleton<ILoggerProvider>(sp => new FileLoggerProvider(sp.GetRequiredService<FileLoggerOptions>()));

        return builder;
    }
}
