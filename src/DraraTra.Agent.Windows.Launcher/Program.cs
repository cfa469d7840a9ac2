/*
 * Keeps one copy of an agent executable running. A named mutex limits the launcher to a single
 * instance. A loop then adopts an already running agent process or starts one, checks it every
 * second until it exits, and restarts it after five seconds. Ctrl+C and a named stop event both
 * end the loop through the shared Shutdown flag, which WaitForShutdown also sets, so any wait can
 * break out.
 */
using System.Diagnostics;

namespace DraraTra.Agent.Windows.Launcher;

internal static class Program
{
    private const string LauncherMutexName = "DraraTra.Agent.Windows.Launcher.SingleInstance";
    private const string LauncherStopEventName = "DraraTra.Agent.Windows.Launcher.Stop";
    private static readonly ManualResetEventSlim Shutdown = new(false);
    private static readonly object LogLock = new();
    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraraTra",
        "logs",
        "agent-launcher.log");

    public static int Main(string[] args)
    {
        // The mutex is requested with initial ownership. createdNew is false when another launcher
        // already holds the name, and that case exits with code 0, not as an error.
        using var launcherMutex = new Mutex(true, LauncherMutexName, out var createdNew);
        if (!createdNew)
        {
            Log("Launcher already running.");
            return 0;
        }

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling keeps the runtime from killing the process, so the loop can end through
            // Shutdown and the using declarations still dispose the mutex and event.
            e.Cancel = true;
            Shutdown.Set();
        };

        var agentPath = ResolveAgentPath(args);
        if (string.IsNullOrWhiteSpace(agentPath) || !File.Exists(agentPath))
        {
            Log($"Agent executable not found at '{agentPath}'.");
            return 2;
        }

        // Any process that opens this name can signal it; WaitForShutdown treats that as a stop
        // request.
        using var stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, LauncherStopEventName);
        // Processes are matched by file name without extension, so
        // "C:\a\DraraTra.Agent.Windows.exe" matches processes named "DraraTra.Agent.Windows".
        var agentProcessName = Path.GetFileNameWithoutExtension(agentPath);

        while (!Shutdown.IsSet)
        {
            var existing = Process.GetProcessesByName(agentProcessName);
            if (existing.Length > 1)
            {
                Log("Multiple agent instances detected. Exiting to avoid conflicts.");
                return 3;
            }

            using var process = existing.Length == 1
                ? existing[0]
                : StartAgent(agentPath);

            // A failed start is retried after five seconds unless a stop arrives during the wait.
            if (process is null)
            {
                if (WaitForShutdown(stopEvent, TimeSpan.FromSeconds(5)))
                {
                    break;
                }
                continue;
            }

            Log($"Monitoring agent PID {process.Id}.");
            // The empty body is deliberate: the condition waits up to one second per pass, so exit
            // and stop are both noticed within about a second.
            while (!process.HasExited && !WaitForShutdown(stopEvent, TimeSpan.FromSeconds(1)))
            {
            }

            if (Shutdown.IsSet)
            {
                break;
            }

            Log("Agent exited. Restarting in 5 seconds.");
            if (WaitForShutdown(stopEvent, TimeSpan.FromSeconds(5)))
            {
                break;
            }
        }

        return 0;
    }

    private static Process? StartAgent(string agentPath)
    {
        try
        {
            // Shell execute is used, and both a null result and an exception reach the caller as
            // null.
            return Process.Start(new ProcessStartInfo
            {
                FileName = agentPath,
                WorkingDirectory = Path.GetDirectoryName(agentPath) ?? AppContext.BaseDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log($"Failed to start agent: {ex.Message}");
            return null;
        }
    }

    private static void Log(string message)
    {
        lock (LogLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath) ?? ".");
                File.AppendAllText(LogFilePath, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
            }
            catch
            {
                // Best-effort logging only.
            }
        }
    }

    private static bool WaitForShutdown(EventWaitHandle stopEvent, TimeSpan timeout)
    {
        // WaitAny returns the signalled handle's index or WaitHandle.WaitTimeout. Index 1, the
        // stop event, also sets Shutdown so the outer loop checks see it. A timeout yields false.
        var waitIndex = WaitHandle.WaitAny([Shutdown.WaitHandle, stopEvent], timeout);
        if (waitIndex == 1)
        {
            Log("Stop signal received from agent.");
            Shutdown.Set();
            return true;
        }

        return waitIndex == 0;
    }

    private static string ResolveAgentPath(string[] args)
    {
        // A non-blank first argument wins over the DRARATRA_AGENT_PATH variable, which wins over
        // the executable beside the launcher.
        if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
        {
            // A relative argument is resolved against the current directory.
            return Path.GetFullPath(args[0]);
        }

        var envPath = Environment.GetEnvironmentVariable("DRARATRA_AGENT_PATH");
        if (!string.IsNullOrWhiteSpace(envPath))
        {
            return Path.GetFullPath(envPath);
        }

        return Path.Combine(AppContext.BaseDirectory, "DraraTra.Agent.Windows.exe");
    }
}
