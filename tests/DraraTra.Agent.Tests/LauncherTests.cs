using System.Diagnostics;

namespace DraraTra.Agent.Tests;

public class LauncherTests
{
    private static readonly string Launcher = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "DraraTra.Agent.Windows.Launcher", "bin", "Debug", "net48", "DraraTra.Agent.Windows.Launcher.exe"));

    private static Process StartLauncher(string dataHome, string agentPath)
    {
        var info = new ProcessStartInfo("mono", $"\"{Launcher}\" \"{agentPath}\"") { UseShellExecute = false };
        // The launcher logs under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        return Process.Start(info)!;
    }

    [Fact]
    public void MissingAgentExitsWithCode2()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        using var launcher = StartLauncher(dataHome, Path.Combine(dataHome, "missing.exe"));
        Assert.True(launcher.WaitForExit(30000));
        Assert.Equal(2, launcher.ExitCode);
        Assert.Contains("Agent executable not found", File.ReadAllText(Path.Combine(dataHome, "DraraTra", "logs", "agent-launcher.log")));
    }

    [Fact]
    public void AgentThatExitsIsStartedAgainAfterFiveSeconds()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(dataHome);
        var agent = Path.Combine(dataHome, "QuickAgent.exe");
        File.WriteAllText(Path.Combine(dataHome, "QuickAgent.cs"), "static class P { static void Main() { } }");
        using (var compiler = Process.Start("mcs", $"-out:\"{agent}\" \"{Path.Combine(dataHome, "QuickAgent.cs")}\"")!)
        {
            compiler.WaitForExit();
        }

        var log = Path.Combine(dataHome, "DraraTra", "logs", "agent-launcher.log");
        using var launcher = StartLauncher(dataHome, agent);
        try
        {
            Wait.Until(() => File.Exists(log) && File.ReadAllLines(log).Count(line => line.Contains("Monitoring agent PID")) >= 2, 60);
        }
        finally
        {
            launcher.Kill();
        }

        var lines = File.ReadAllLines(log);
        var exited = lines.First(line => line.Contains("Agent exited. Restarting in 5 seconds."));
        var restarted = lines.Where(line => line.Contains("Monitoring agent PID")).ElementAt(1);
        var delay = DateTimeOffset.Parse(restarted.Split(' ')[0]) - DateTimeOffset.Parse(exited.Split(' ')[0]);
        Assert.InRange(delay.TotalSeconds, 4.5, 10);
    }
}
