using System.Text.Json;
using DraraTra.Agent.Core.Adx;
using DraraTra.Agent.Core.Agent;
using DraraTra.Agent.Core.Logging;
using DraraTra.Agent.Windows.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Windows;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraraTra");
        // Disposing stops the ingestors (recording Shutdown), then the registration service.
        using var services = StartServices(dataFolder, new AgentClientOptions());
        Application.Run(services.GetRequiredService<AgentTrayForm>());
    }

    /// <summary>
    /// Creates the agent's services, starts registration and both ingestors, and registers the
    /// tray form, which is created on first request on the calling (UI) thread.
    /// </summary>
    internal static ServiceProvider StartServices(string dataFolder, AgentClientOptions options)
    {
        var authority = Environment.GetEnvironmentVariable("DRARATRA_LOGIN_AUTHORITY") ?? AdxIngestorBase.DefaultAuthority;
        var settingsPath = Path.Combine(dataFolder, "settings.json");
        var services = new ServiceCollection()
            .AddLogging(logging => logging.AddDraraTraFileLogger(file => file.LogFilePath = Path.Combine(dataFolder, "logs", "agent.log")))
            .AddSingleton<UiLogStore>()
            .AddSingleton<ILoggerProvider, UiLogLoggerProvider>()
            .AddSingleton(options)
            .AddSingleton<IAgentKeyProvider>(new AgentKeyProvider(Path.Combine(dataFolder, "agent.key")))
            .AddSingleton<AgentRegistrationService>()
            .AddSingleton(sp => new AdxWindowActivityIngestor(
                sp.GetRequiredService<AgentRegistrationService>(),
                new AdxOfflineStore(Path.Combine(dataFolder, "offline", "window-activity"), 50, sp.GetRequiredService<ILogger<AdxOfflineStore>>()),
                authority,
                sp.GetRequiredService<ILogger<AdxWindowActivityIngestor>>()))
            .AddSingleton(sp => new AdxSystemStateIngestor(
                sp.GetRequiredService<AgentRegistrationService>(),
                new AdxOfflineStore(Path.Combine(dataFolder, "offline", "system-state"), 50, sp.GetRequiredService<ILogger<AdxOfflineStore>>()),
                authority,
                sp.GetRequiredService<ILogger<AdxSystemStateIngestor>>()))
            .AddSingleton(sp => new AgentTrayForm(
                sp.GetRequiredService<ILogger<AgentTrayForm>>(),
                sp.GetRequiredService<UiLogStore>(),
                sp.GetRequiredService<AgentRegistrationService>(),
                sp.GetRequiredService<AdxWindowActivityIngestor>(),
                sp.GetRequiredService<AdxSystemStateIngestor>(),
                options.UiBaseUrl,
                options.ApiBaseUrl,
                LoadShowAgentOnStart(settingsPath),
                show => File.WriteAllText(settingsPath, JsonSerializer.Serialize(new { ShowAgentOnStart = show })),
                string.Equals(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase)))
            .BuildServiceProvider();

        Directory.CreateDirectory(dataFolder);
        var agentService = services.GetRequiredService<AgentRegistrationService>();
        agentService.Start();
        // Rows carry the agent ID, which the service takes from its key as it starts.
        SpinWait.SpinUntil(() => agentService.AgentId.Length > 0, TimeSpan.FromSeconds(5));
        services.GetRequiredService<AdxWindowActivityIngestor>().Start();
        services.GetRequiredService<AdxSystemStateIngestor>().Start();
        return services;
    }

    /// <summary>
    /// The agent shows on start unless the settings file says otherwise.
    /// </summary>
    private static bool LoadShowAgentOnStart(string settingsPath)
    {
        try
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(settingsPath));
            return settings.RootElement.GetProperty("ShowAgentOnStart").GetBoolean();
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return true;
        }
    }
}
