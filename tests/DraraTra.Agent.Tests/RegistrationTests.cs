using System.Net;
using System.Text;
using DraraTra.Agent.Core.Agent;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraraTra.Agent.Tests;

public class RegistrationTests
{
    public static AgentRegistrationService NewService(string apiBaseUrl, string folder)
    {
        var options = new AgentClientOptions
        {
            ApiBaseUrl = apiBaseUrl,
            StateFilePath = Path.Combine(folder, "agent-state.json"),
            PendingPollInterval = TimeSpan.FromMilliseconds(200),
            HeartbeatInterval = TimeSpan.FromMilliseconds(500),
            HeartbeatFilePath = Path.Combine(folder, "heartbeat.txt"),
            HeartbeatFileInterval = TimeSpan.FromMilliseconds(500)
        };
        return new AgentRegistrationService(options, new AgentKeyProvider(Path.Combine(folder, "agent.key")), NullLogger<AgentRegistrationService>.Instance);
    }

    private static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));

    public static string ActivateAgent(StubBackend backend, AgentRegistrationService service)
    {
        service.Start();
        Wait.Until(() => service.CurrentState.State == RegistrationState.Pending);
        var accountId = backend.Claim(service.CurrentState.PendingId!);
        Wait.Until(() => service.IsApiConnected && service.LatestAppConfig is not null);
        return accountId;
    }

    [Fact]
    public void RegistersIsClaimedThenCallsSignedEndpointsAndSendsHeartbeats()
    {
        using var backend = new StubBackend();
        var folder = NewFolder();
        using var service = NewService(backend.BaseUrl, folder);
        AgentAppConfig? changed = null;
        service.AppConfigChanged += (_, e) => changed = e.Config;
        service.Start();
        Wait.Until(() => service.CurrentState.State == RegistrationState.Pending);
        var pendingId = service.CurrentState.PendingId!;
        Assert.EndsWith("/#/register?pendingId=" + pendingId, service.GetPendingClaimUrl());

        var accountId = backend.Claim(pendingId);
        Wait.Until(() => service.IsApiConnected && changed is not null);
        Assert.Equal(RegistrationState.Active, service.CurrentState.State);
        Assert.Null(service.GetPendingClaimUrl());
        Assert.Equal(accountId, service.AccountId);
        Assert.Equal(backend.BaseUrl, changed!.AdxCluster);
        Assert.True(changed.HasRequiredSettings());
        // The heartbeat file holds the time of a heartbeat that the hub received.
        Wait.Until(() => ReadHeartbeatFile(folder) is { Length: > 0 } time && backend.Output.Contains($"Heartbeat from {service.AgentId} at {time}"));
    }

    private static string ReadHeartbeatFile(string folder)
    {
        try
        {
            return File.ReadAllText(Path.Combine(folder, "heartbeat.txt"));
        }
        catch (IOException)
        {
            return "";
        }
    }

    [Fact]
    public void ExpiredPendingRegistrationRegistersAgain()
    {
        using var backend = new StubBackend("--PendingExpiryMinutes", "0.02");
        using var service = NewService(backend.BaseUrl, NewFolder());
        var states = new List<AgentClientState>();
        service.StateChanged += (_, e) => { lock (states) states.Add(e.State); };
        service.Start();
        Wait.Until(() => service.CurrentState.State == RegistrationState.Pending);
        var first = service.CurrentState.PendingId;

        Wait.Until(() => service.CurrentState.PendingId is { } next && next != first);
        lock (states)
        {
            Assert.Contains(new AgentClientState(RegistrationState.Unregistered), states);
        }
    }

    [Fact]
    public async Task RejectedSignedCallIsReportedAsApiFailure()
    {
        using var backend = new StubBackend();
        using var service = NewService(backend.BaseUrl, NewFolder());
        ActivateAgent(backend, service);

        // A restarted stand-in has forgotten the agent, so its signed calls are refused.
        backend.Stop();
        backend.Start();
        await service.TryRefreshAppConfigAsync(CancellationToken.None);
        Assert.False(service.IsApiConnected);
        Assert.Equal("401 Unauthorized", service.LastApiFailure);
        Assert.NotNull(service.LastApiFailureUtc);
    }

    [Fact]
    public void PersistedPendingIdIsPickedUpAfterRestart()
    {
        var folder = NewFolder();
        string pendingId;
        using (var backend = new StubBackend())
        using (var service = NewService(backend.BaseUrl, folder))
        {
            service.Start();
            Wait.Until(() => service.CurrentState.State == RegistrationState.Pending);
            pendingId = service.CurrentState.PendingId!;
        }

        // The backend is gone, so the only source of the pending ID is the state file, named here
        // by a bare file name in the current folder.
        var currentFolder = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            using var restarted = NewService("http://127.0.0.1:9", "");
            restarted.Start();
            Wait.Until(() => restarted.CurrentState.PendingId == pendingId);
            Assert.Contains(pendingId, restarted.GetPendingClaimUrl());
        }
        finally
        {
            Environment.CurrentDirectory = currentFolder;
        }
    }

    [Fact]
    public void FailedCallAfterActivationWaitsBeforeTheNextPass()
    {
        var url = StubBackend.FreeLoopbackUrl() + "/";
        // This backend knows the agent as registered, then breaks off every other answer, as a
        // network that goes down does.
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var pendingCalls = 0;
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                if (context.Request.Url.AbsolutePath != "/agent/pending")
                {
                    context.Response.ContentLength64 = 1;
                    context.Response.Abort();
                    continue;
                }

                Interlocked.Increment(ref pendingCalls);
                var body = Encoding.UTF8.GetBytes("{\"status\":\"Active\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });

        using var service = NewService(url, NewFolder());
        service.Start();
        Wait.Until(() => service.CurrentState.State == RegistrationState.Active);
        Thread.Sleep(2000);
        Assert.Equal(1, Volatile.Read(ref pendingCalls));
    }
}
