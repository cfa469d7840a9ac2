using System.Reflection;
using System.Windows.Forms;
using DraraTra.Agent.Core.Agent;
using DraraTra.Agent.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Tests;

/// <summary>
/// Runs the tray form on its own UI thread, built by the program from its real services.
/// </summary>
public sealed class TrayHost : IDisposable
{
    private readonly Thread _ui;
    private ServiceProvider? _services;
    private AgentTrayForm? _form;

    public TrayHost(string dataFolder, string apiBaseUrl)
    {
        var options = new AgentClientOptions
        {
            ApiBaseUrl = apiBaseUrl,
            StateFilePath = Path.Combine(dataFolder, "agent-state.json"),
            PendingPollInterval = TimeSpan.FromMilliseconds(200)
        };
        // The program reads the sign-in authority from the environment, as on a user's machine.
        Environment.SetEnvironmentVariable("DRARATRA_LOGIN_AUTHORITY", apiBaseUrl);
        using var shown = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            _services = Program.StartServices(dataFolder, options);
            _form = _services.GetRequiredService<AgentTrayForm>();
            _form.Shown += (_, _) => shown.Set();
            Application.Run(_form);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
    }

    public IServiceProvider Services => _services!;

    public T Read<T>(Func<AgentTrayForm, T> read) => (T)_form!.Invoke(new Func<T>(() => read(_form)));

    public T Field<T>(string name) => (T)typeof(AgentTrayForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form);

    /// <summary>
    /// False once the form has closed and its UI thread has ended.
    /// </summary>
    public bool Running => _ui.IsAlive;

    /// <summary>
    /// Clicks the Stop button, then the named button of the modal dialog it opens, on the
    /// dialog's own thread, and waits for the dialog to close.
    /// </summary>
    public void AnswerStop(string buttonText)
    {
        _form!.BeginInvoke(new Action(() => Field<Button>("stopButton").PerformClick()));
        Form? dialog = null;
        Wait.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Stop DraraTra Agent")) is not null);
        dialog!.BeginInvoke(new Action(() => dialog.Controls.OfType<Button>().Single(button => button.Text == buttonText).PerformClick()));
        Wait.Until(() => dialog.IsDisposed);
    }

    public void Dispose()
    {
        if (_ui.IsAlive)
        {
            _form!.Invoke(new Action(() =>
            {
                typeof(AgentTrayForm).GetField("_allowClose", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_form, true);
                _form.Close();
            }));
        }

        _ui.Join();
        _services!.Dispose();
    }
}

public class TrayFormTests
{
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));

    [Fact]
    public void RegisterButtonAndStatusFollowTheAgent()
    {
        using var backend = new StubBackend();
        using var tray = new TrayHost(NewFolder(), backend.BaseUrl);
        var register = tray.Field<Button>("registerButton");
        var status = tray.Field<Label>("statusTextLabel");
        var service = tray.Services.GetRequiredService<AgentRegistrationService>();

        Wait.Until(() => tray.Read(_ => register.Visible));
        Assert.Equal("Offline mode", tray.Read(_ => status.Text));

        backend.Claim(service.CurrentState.PendingId!);
        Wait.Until(() => !tray.Read(_ => register.Visible));
        // A new window title is new activity: it is sent after the window rows queued while
        // pending; the queued Startup row goes on the system-state ingestor's 30 s replay timer.
        tray.Read(form => form.Text = "Activity after claim");
        Wait.Until(() => tray.Read(_ => status.Text) == "Online", 60);

        backend.Stop();
        tray.Read(form => form.Text = "Activity while offline");
        Wait.Until(() => tray.Read(_ => status.Text) == "Offline mode");
    }

    [Fact]
    public void StopAsksFirstThenClosesAndRecordsShutdown()
    {
        using var backend = new StubBackend();
        using (var tray = new TrayHost(NewFolder(), backend.BaseUrl))
        {
            var service = tray.Services.GetRequiredService<AgentRegistrationService>();
            Wait.Until(() => service.CurrentState.State == RegistrationState.Pending);
            backend.Claim(service.CurrentState.PendingId!);
            Wait.Until(() => service.LatestAppConfig is not null);

            tray.AnswerStop("Cancel");
            Assert.True(tray.Read(form => form.Visible));
            Assert.True(service.IsApiConnected);

            tray.AnswerStop("Stop Agent");
            Wait.Until(() => !tray.Running);
            // The form released its tray icon, so nothing is left for a finalizer to hide at exit.
            Assert.Null(tray.Field<NotifyIcon>("notifyIcon").Icon);
        }

        Assert.Contains("\"stateType\":\"Shutdown\"", backend.Rows("SystemState").Last());
    }

    [Fact]
    public void HideHidesTheFormAndTrayOpenShowsIt()
    {
        using var tray = new TrayHost(NewFolder(), "http://127.0.0.1:9");
        var hide = tray.Field<Button>("hideButton");
        Assert.False(tray.Read(form => { hide.PerformClick(); return form.Visible; }));
        var open = tray.Field<ToolStripMenuItem>("trayOpen");
        Assert.True(tray.Read(form => { open.PerformClick(); return form.Visible; }));
    }

    [Fact]
    public void LoggedLinesReachTheLogBoxAndShowOnStartIsKept()
    {
        var folder = NewFolder();
        using (var tray = new TrayHost(folder, "http://127.0.0.1:9"))
        {
            var marker = "marker " + Guid.NewGuid();
            tray.Services.GetRequiredService<ILogger<TrayFormTests>>().LogInformation(marker);
            Wait.Until(() => tray.Read(_ => tray.Field<TextBox>("logTextBox").Text).Contains(marker));
            Assert.Contains(marker, File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "logs"))[0]));

            Assert.True(tray.Read(form => form.Visible));
            tray.Read(_ => tray.Field<CheckBox>("showAgentOnStartCheckBox").Checked = false);
        }

        using var restarted = new TrayHost(folder, "http://127.0.0.1:9");
        Assert.False(restarted.Read(_ => restarted.Field<CheckBox>("showAgentOnStartCheckBox").Checked));
        Wait.Until(() => !restarted.Read(form => form.Visible));
    }
}
