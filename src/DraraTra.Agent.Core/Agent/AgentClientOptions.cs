/*
 * Settings for an agent client with defaults: local API and UI addresses, the machine name as
 * agent name, a state file and poll and heartbeat timings.
 */
using System.Text.Json;

namespace DraraTra.Agent.Core.Agent;

public sealed class AgentClientOptions
{
    public string ApiBaseUrl { get; set; } = "http://localhost:5272";
    public string UiBaseUrl { get; set; } = "http://localhost:5173";
    public string AgentName { get; set; } = Environment.MachineName;
    public string AgentVersion { get; set; } = "dev";
    /// <summary>
    /// AppContext.BaseDirectory is the application's base folder, so by default state is kept
    /// beside the program files rather than in the working directory.
    /// </summary>
    public string StateFilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "agent-state.json");
    public TimeSpan PendingPollInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(10);
    public JsonElement? RegistrationMetadata { get; set; }
    /// <summary>
    /// Null by default and given no fallback path here, unlike StateFilePath.
    /// </summary>
    public string? HeartbeatFilePath { get; set; }
    public TimeSpan HeartbeatFileInterval { get; set; } = TimeSpan.FromMinutes(1);
}
