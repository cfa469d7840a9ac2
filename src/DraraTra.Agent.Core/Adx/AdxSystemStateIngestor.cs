using DraraTra.Agent.Core.Agent;
using DraraTra.Agent.Core.SystemState;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DraraTra.Agent.Core.Adx;

/// <summary>
/// Sends a SystemState row on start and stop, on session lock and unlock, and on suspend and resume.
/// </summary>
public sealed class AdxSystemStateIngestor(
    AgentRegistrationService agentService,
    AdxOfflineStore offlineStore,
    string authority,
    ILogger<AdxSystemStateIngestor> logger)
    : AdxIngestorBase(agentService, offlineStore, authority, "SystemState", logger)
{
    private bool _started;

    public override void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        base.Start();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _ = RecordAsync(SystemStateType.Startup);
    }

    /// <summary>
    /// Waits up to 10 seconds for the Shutdown row to be sent or kept offline.
    /// </summary>
    public override void Stop()
    {
        if (!_started)
        {
            return;
        }

        _started = false;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        RecordAsync(SystemStateType.Shutdown).Wait(TimeSpan.FromSeconds(10));
        base.Stop();
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _ = RecordAsync(SystemStateType.Lock);
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            _ = RecordAsync(SystemStateType.Unlock);
        }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            _ = RecordAsync(SystemStateType.Suspend);
        }
        else if (e.Mode == PowerModes.Resume)
        {
            _ = RecordAsync(SystemStateType.Resume);
        }
    }

    private Task RecordAsync(SystemStateType stateType)
    {
        Logger.LogInformation("System state: {State}", stateType);
        return SendAsync(new SystemStateRecord(
            DateTimeOffset.UtcNow,
            stateType,
            new { agentId = AgentService.AgentId, accountId = AgentService.AccountId }));
    }
}
