using System.Text;
using DraraTra.Agent.Core.Adx;
using DraraTra.Agent.Core.Agent;
using DraraTra.Agent.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraraTra.Agent.Tests;

public class CoreRulesTests
{
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));

    [Fact]
    public async Task OfflineStoreReplaysOldestFirstAndKeepsTheFirstFailure()
    {
        var store = new AdxOfflineStore(NewFolder(), 2, NullLogger.Instance);
        foreach (var payload in new[] { "a", "b", "c", "d" })
        {
            store.Enqueue(Encoding.UTF8.GetBytes(payload));
            Thread.Sleep(5);
        }

        var sent = new List<string>();
        Func<Stream, CancellationToken, Task<bool>> ingest = (stream, _) =>
        {
            var text = new StreamReader(stream).ReadToEnd();
            sent.Add(text);
            return Task.FromResult(text != "c");
        };

        await store.FlushAsync(ingest, CancellationToken.None);
        Assert.Equal(["a", "b"], sent);
        Assert.Equal(2, store.CountPending());

        await store.FlushAsync(ingest, CancellationToken.None);
        Assert.Equal(["a", "b", "c"], sent);
        Assert.Equal(2, store.CountPending());
    }

    [Fact]
    public void FileLoggerWritesRolledFileAboveMinimumLevelAndDropsOldFiles()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        var old = Path.Combine(folder, "agent.20000101_00.log");
        File.WriteAllText(old, "old");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-3));

        var services = new ServiceCollection()
            .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace).AddDraraTraFileLogger(options =>
            {
                options.LogFilePath = Path.Combine(folder, "agent.log");
                options.RollingMode = FileRollingMode.Hourly;
                options.RetainDays = 2;
            }))
            .BuildServiceProvider();
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HH");
        var logger = services.GetRequiredService<ILogger<CoreRulesTests>>();
        logger.LogDebug("hidden line");
        logger.LogWarning("shown line");
        services.Dispose();

        var text = File.ReadAllText(Path.Combine(folder, $"agent.{stamp}.log"));
        Assert.Contains("[Warning] DraraTra.Agent.Tests.CoreRulesTests: shown line", text);
        Assert.DoesNotContain("hidden line", text);
        Assert.False(File.Exists(old));
    }

    [Fact]
    public void AppConfigCountsBlankSettingsAsMissing()
    {
        var config = new AgentAppConfig { AdxCluster = "c", AdxDatabase = "d", TenantId = "t", ClientId = "i", ClientSecret = "s" };
        Assert.True(config.HasRequiredSettings());
        config.ClientSecret = "  ";
        Assert.False(config.HasRequiredSettings());
    }
}
