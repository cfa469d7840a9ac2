using System.Windows.Forms;
using DraraTra.Agent.Core.Adx;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraraTra.Agent.Tests;

public class IngestorTests
{
    private static AdxOfflineStore NewStore() =>
        new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n")), 50, NullLogger.Instance);

    [Fact]
    public void SystemStateAndWindowActivityRowsReachAdx()
    {
        using var backend = new StubBackend();
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        using var service = RegistrationTests.NewService(backend.BaseUrl, folder);
        var accountId = RegistrationTests.ActivateAgent(backend, service);
        using var systemState = new AdxSystemStateIngestor(service, NewStore(), backend.BaseUrl, NullLogger<AdxSystemStateIngestor>.Instance);
        systemState.Start();
        systemState.Stop();
        var rows = backend.Rows("SystemState");
        Assert.Equal(2, rows.Length);
        Assert.Contains("\"stateType\":\"Startup\"", rows[0]);
        Assert.Contains($"\"details\":{{\"agentId\":\"{service.AgentId}\",\"accountId\":\"{accountId}\"}}", rows[0]);
        Assert.Contains("\"stateType\":\"Shutdown\"", rows[1]);
        Assert.True(systemState.IsAdxConnected);

        var title = "Activity " + Guid.NewGuid().ToString("n");
        var form = new Form { Text = title };
        var ui = new Thread(() => Application.Run(form));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        using var windowActivity = new AdxWindowActivityIngestor(service, NewStore(), backend.BaseUrl, NullLogger<AdxWindowActivityIngestor>.Instance);
        windowActivity.Start();
        try
        {
            Wait.Until(() => backend.Rows("WindowActivity").Any(row => row.Contains($"\"windowTitle\":\"{title}\"")));
        }
        finally
        {
            form.Invoke(new Action(form.Close));
            ui.Join();
        }
    }

    [Fact]
    public void PayloadsWaitOfflineAndAreReplayedInOrder()
    {
        using var backend = new StubBackend();
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        using var service = RegistrationTests.NewService(backend.BaseUrl, folder);
        RegistrationTests.ActivateAgent(backend, service);
        using var ingestor = new AdxSystemStateIngestor(service, NewStore(), backend.BaseUrl, NullLogger<AdxSystemStateIngestor>.Instance);

        backend.Stop();
        ingestor.Start();
        Wait.Until(() => ingestor.PendingOfflineCount == 1);
        Assert.NotNull(ingestor.LastAdxFailureUtc);
        Assert.False(ingestor.IsAdxConnected);

        backend.Start();
        ingestor.Stop();
        var rows = backend.Rows("SystemState");
        Assert.Equal(2, rows.Length);
        Assert.Contains("Startup", rows[0]);
        Assert.Contains("Shutdown", rows[1]);
        Assert.Equal(0, ingestor.PendingOfflineCount);
        Assert.True(ingestor.IsAdxConnected);
    }
}
