/*
 * Holds the connection settings (AdxCluster, AdxDatabase, tenant, client ID and secret) and checks
 * that all are filled in; the event args pass one such config to change handlers.
 */
namespace DraraTra.Agent.Core.Agent;

public sealed class AgentAppConfig
{
    public string AdxCluster { get; set; } = string.Empty;
    public string AdxDatabase { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Any one of the five values being null, empty or whitespace only, such as a ClientSecret of "
    /// ", makes this return false.
    /// </summary>
    public bool HasRequiredSettings() =>
        !string.IsNullOrWhiteSpace(AdxCluster)
        && !string.IsNullOrWhiteSpace(AdxDatabase)
        && !string.IsNullOrWhiteSpace(TenantId)
        && !string.IsNullOrWhiteSpace(ClientId)
        && !string.IsNullOrWhiteSpace(ClientSecret);
}

public sealed class AgentAppConfigChangedEventArgs(AgentAppConfig config) : EventArgs
{
    public AgentAppConfig Config { get; } = config;
}
