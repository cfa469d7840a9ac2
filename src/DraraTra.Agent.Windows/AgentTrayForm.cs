/*
 * Runs the agent's desktop window and tray icon, showing whether the API and the database
 * ingestion are reachable, whether a registration is waiting to be claimed, and a live feed of log
 * lines. The constructor builds the controls, loads icons and images, subscribes to events from
 * the registration service, the two ingestors and the log store, and starts a 5-second polling
 * timer. Handlers that may fire off the UI thread pass their work to it with BeginInvoke. Closing
 * the window only hides it to the tray, unless a confirmed stop has set _allowClose first.
 * OnFormClosed removes every subscription and disposes the timers and images.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using DraraTra.Agent.Core.Adx;
using DraraTra.Agent.Core.Agent;
using DraraTra.Agent.Windows.Logging;

namespace DraraTra.Agent.Windows;

public class AgentTrayForm : Form
{
    /// <summary>
    /// Fixed address, unlike the App and API addresses that come from the constructor; only the
    /// development-only Home link opens it.
    /// </summary>
    private const string HomeUrl = "http://localhost:5174";
    private const string ApiDocsPath = "/scalar";
    /// <summary>
    /// The stop event is opened by this name, so signalling works only if another process has
    /// already created an event with exactly this name.
    /// </summary>
    private const string LauncherStopEventName = "DraraTra.Agent.Windows.Launcher.Stop";
    /// <summary>
    /// Four fixed button slots in a vertical stack; ArrangeActionButtons assigns buttons to them,
    /// and Stop always takes the fourth, which sits below a wider gap.
    /// </summary>
    private static readonly Point FirstActionButtonLocation = new(24, 136);
    private static readonly Point SecondActionButtonLocation = new(24, 176);
    private static readonly Point ThirdActionButtonLocation = new(24, 218);
    private static readonly Point FourthActionButtonLocation = new(24, 270);

    private readonly ILogger<AgentTrayForm> _logger;
    private readonly UiLogStore _uiLogStore;
    private readonly AgentRegistrationService _agentService;
    private readonly AdxWindowActivityIngestor _windowActivityIngestor;
    private readonly AdxSystemStateIngestor _systemStateIngestor;
    private readonly Action<bool> _persistShowAgentOnStart;
    private readonly bool _isDevelopment;
    private readonly bool _showAgentOnStart;
    private readonly string _uiBaseUrl;
    private readonly string _apiDocsUrl;
    /// <summary>
    /// The flash timer toggles the Register button's colour every 700 ms; the connectivity timer
    /// redraws the status every 5000 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _registerFlashTimer;
    private readonly System.Windows.Forms.Timer _connectivityRefreshTimer;
    /// <summary>
    /// Read after InitializeComponent, so it holds the button's designer colour, which the flash
    /// restores on its off phase and when it stops.
    /// </summary>
    private readonly Color _registerDefaultBackColor;
    private bool _registerFlashOn;
    /// <summary>
    /// Set to true only by a confirmed stop; while false, FormClosing cancels every close request
    /// and hides the window instead.
    /// </summary>
    private bool _allowClose;

    private System.ComponentModel.IContainer components = null!;
    private ContextMenuStrip trayMenu = null!;
    private ToolStripMenuItem trayOpen = null!;
    private ToolStripMenuItem trayOpenLogLocation = null!;
    private ToolStripMenuItem trayStop = null!;
    private NotifyIcon notifyIcon = null!;
    private PictureBox avatarPictureBox = null!;
    private Label statusDotLabel = null!;
    private Label statusTextLabel = null!;
    private Button openAppButton = null!;
    private Button hideButton = null!;
    private LinkLabel linkHome = null!;
    private LinkLabel linkApp = null!;
    private LinkLabel linkApi = null!;
    private Button stopButton = null!;
    private PictureBox stopWarningPictureBox = null!;
    private Button registerButton = null!;
    private CheckBox showAgentOnStartCheckBox = null!;
    private Label logsHintLabel = null!;
    private TextBox logTextBox = null!;
    private ToolTip statusToolTip = null!;

    public AgentTrayForm(
        ILogger<AgentTrayForm> logger,
        UiLogStore uiLogStore,
        AgentRegistrationService agentService,
        AdxWindowActivityIngestor windowActivityIngestor,
        AdxSystemStateIngestor systemStateIngestor,
        string uiBaseUrl,
        string apiBaseUrl,
        bool showAgentOnStart,
        Action<bool> persistShowAgentOnStart,
        bool isDevelopment)
    {
        _logger = logger;
        _uiLogStore = uiLogStore;
        _agentService = agentService;
        _windowActivityIngestor = windowActivityIngestor;
        _systemStateIngestor = systemStateIngestor;
        _showAgentOnStart = showAgentOnStart;
        _persistShowAgentOnStart = persistShowAgentOnStart;
        _isDevelopment = isDevelopment;
        _uiBaseUrl = uiBaseUrl.TrimEnd('/');
        _apiDocsUrl = apiBaseUrl.TrimEnd('/') + ApiDocsPath;

        // Must run first, because every line below assigns to controls that it creates.
        InitializeComponent();
        Text = BuildWindowTitle();
        var appIcon = LoadAppIcon();
        notifyIcon.Icon = appIcon;
        Icon = appIcon;
        avatarPictureBox.Image = LoadAvatarImage();
        stopWarningPictureBox.Image = LoadWarningIconImage();
        // Setting Checked to true raises CheckedChanged, since the handler was attached in
        // InitializeComponent, so the persist callback is invoked once here when the saved setting
        // is true.
        showAgentOnStartCheckBox.Checked = _showAgentOnStart;
        _registerDefaultBackColor = registerButton.BackColor;
        _registerFlashTimer = new System.Windows.Forms.Timer { Interval = 700 };
        _registerFlashTimer.Tick += RegisterFlashTimer_Tick;
        _connectivityRefreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _connectivityRefreshTimer.Tick += ConnectivityRefreshTimer_Tick;
        SetDevelopmentOnlyControls();

        // Lines already stored are loaded at once; later lines arrive one by one through
        // LineAdded.
        logTextBox.Text = _uiLogStore.GetSnapshot();
        _uiLogStore.LineAdded += OnUiLogLineAdded;
        _agentService.StateChanged += OnAgentStateChanged;
        _agentService.ApiConnectivityChanged += OnConnectivityChanged;
        // All three connectivity sources share one handler, because UpdateConnectivityUi
        // recomputes the whole status from every source on each call.
        _windowActivityIngestor.ConnectivityChanged += OnConnectivityChanged;
        _systemStateIngestor.ConnectivityChanged += OnConnectivityChanged;
        // Polling redraws the status even when no ConnectivityChanged event is raised, so counts
        // and timestamps that change silently still appear.
        _connectivityRefreshTimer.Start();
        // The current state is read directly, because the events report only later changes.
        UpdateRegisterButton(_agentService.CurrentState);
        UpdateConnectivityUi();
        _logger.LogDebug("Agent tray form started.");

        // When the window should not show on start, it is hidden to the tray right after it first
        // appears.
        if (!_showAgentOnStart)
        {
            Shown += AgentTrayForm_Shown;
        }
    }

    private static Icon LoadAppIcon()
    {
        try
        {
            // ExtractAssociatedIcon can return null, and it can throw for a bad path; either way
            // the stock application icon is used.
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    private static Image? LoadAvatarImage()
    {
        try
        {
            using var stream = typeof(AgentTrayForm).Assembly.GetManifestResourceStream("DraraTra.Agent.Windows.Resources.avatar.png");
            // A missing resource leaves the avatar empty instead of failing. The image is copied
            // into a bitmap, as an image read from a stream needs that stream kept open.
            using var image = stream is null ? null : Image.FromStream(stream);
            return image is null ? null : new Bitmap(image);
        }
        catch
        {
            return null;
        }
    }

    private static Image? LoadWarningIconImage() =>
        SystemIcons.Warning.ToBitmap();

    private static string BuildWindowTitle()
    {
        var versionDisplay = GetExecutableVersionDisplay();
        return string.IsNullOrWhiteSpace(versionDisplay)
            ? "DraraTra Agent"
            : $"DraraTra Agent {versionDisplay}";
    }

    /// <summary>
    /// Example: product version "1.4.2+abc" is split at '+' or '-' to "1.4.2" and shown as "1.4.2";
    /// "1.4" parses with Build -1 and is shown as "1.4.0". If parsing fails, the file version parts
    /// are used, and any exception returns null, so the title has no version.
    /// </summary>
    private static string? GetExecutableVersionDisplay()
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            var productVersion = info.ProductVersion;

            if (!string.IsNullOrWhiteSpace(productVersion)
                && Version.TryParse(productVersion.Split('+', '-')[0], out var parsed))
            {
                var build = parsed.Build >= 0 ? parsed.Build : 0;
                return $"{parsed.Major}.{parsed.Minor}.{build}";
            }

            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
        catch
        {
            return null;
        }
    }

    private void SetDevelopmentOnlyControls()
    {
        // The three links are shown only in development; the Open App button gives the App address
        // in all modes.
        linkHome.Visible = _isDevelopment;
        linkApp.Visible = _isDevelopment;
        linkApi.Visible = _isDevelopment;
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute must be true on .NET to open a URL or folder with its default handler
        // instead of trying to run it as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void linkHome_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        LogInformation("Opening Home URL.");
        OpenUrl(HomeUrl);
    }

    private void linkApp_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        LogInformation("Opening App URL.");
        OpenUrl(_uiBaseUrl);
    }

    private void linkApi_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        LogInformation("Opening Api URL.");
        OpenUrl(_apiDocsUrl);
    }

    private void openAppButton_Click(object? sender, EventArgs e)
    {
        LogInformation("Opening App URL.");
        OpenUrl(_uiBaseUrl);
    }

    /// <summary>
    /// The window's close button and other close requests land here; without the _allowClose check
    /// the form could never close.
    /// </summary>
    private void AgentTrayForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
        {
            LogInformation("Agent tray form closing.");
            return;
        }

        e.Cancel = true;
        HideToTray();
    }

    private void trayOpen_Click(object? sender, EventArgs e)
    {
        // Show alone does not restore a minimized window, so the state is set to Normal, and
        // Activate then brings it to the front.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        _logger.LogDebug("Agent tray form opened from tray.");
    }

    private void trayStop_Click(object? sender, EventArgs e)
    {
        var result = ShowStopConfirmationDialog();
        if (result == DialogResult.Yes)
        {
            LogInformation("Agent stop confirmed.");
            // The launcher is signalled before closing, and _allowClose is set before Close so
            // that FormClosing lets the close through.
            SignalLauncherShutdown();
            _allowClose = true;
            Close();
            return;
        }

        LogInformation("Agent stop canceled.");
    }

    private void notifyIcon_DoubleClick(object? sender, EventArgs e)
    {
        trayOpen_Click(sender, e);
    }

    private void AgentTrayForm_Shown(object? sender, EventArgs e)
    {
        // Unsubscribing limits the auto-hide to the first Shown event; BeginInvoke runs the hide
        // only after Shown handling has finished instead of in the middle of it.
        Shown -= AgentTrayForm_Shown;
        BeginInvoke(new Action(HideToTray));
    }

    private void trayOpenLogLocation_Click(object? sender, EventArgs e)
    {
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraraTra",
            "logs");

        // Creates the folder when no log has been written yet, so the shell can still open it; an
        // existing folder is left as it is.
        Directory.CreateDirectory(logDirectory);
        Process.Start(new ProcessStartInfo(logDirectory) { UseShellExecute = true });
        LogInformation("Opened log location.");
    }

    private void hideButton_Click(object? sender, EventArgs e)
    {
        HideToTray();
    }

    private void registerButton_Click(object? sender, EventArgs e)
    {
        // The claim URL can be blank if registration has left the pending state since the button
        // was drawn; then only a log line is written.
        var claimUrl = _agentService.GetPendingClaimUrl();
        if (string.IsNullOrWhiteSpace(claimUrl))
        {
            LogInformation("No pending registration to claim.");
            return;
        }

        LogInformation("Opening Agent claim URL.");
        OpenUrl(claimUrl);
    }

    private void showAgentOnStartCheckBox_CheckedChanged(object? sender, EventArgs e)
    {
        try
        {
            // A failure to save is only logged; the checkbox keeps its new value for this session.
            _persistShowAgentOnStart(showAgentOnStartCheckBox.Checked);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist ShowAgentOnStart setting.");
        }
    }

    private void LogInformation(string message)
    {
        _logger.LogInformation(message);
    }

    private void OnConnectivityChanged(object? sender, EventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(UpdateConnectivityUi));
            return;
        }

        UpdateConnectivityUi();
    }

    private void ConnectivityRefreshTimer_Tick(object? sender, EventArgs e)
    {
        UpdateConnectivityUi();
    }

    /// <summary>
    /// The database counts as online only when no payloads are queued offline, the newest failure
    /// is not later than the newest success, and at least one ingestor reports connected. Example:
    /// last success 10:00 and last failure 10:05 mean Offline; a success at 10:06 clears it. Online
    /// overall also needs the API to be connected.
    /// </summary>
    private void UpdateConnectivityUi()
    {
        var apiConnected = _agentService.IsApiConnected;
        var pendingOffline = _windowActivityIngestor.PendingOfflineCount + _systemStateIngestor.PendingOfflineCount;
        var adxSuccess = Max(_windowActivityIngestor.LastAdxSuccessUtc, _systemStateIngestor.LastAdxSuccessUtc);
        var adxFailure = Max(_windowActivityIngestor.LastAdxFailureUtc, _systemStateIngestor.LastAdxFailureUtc);
        var adxReportsFailure = adxFailure is not null && (adxSuccess is null || adxFailure > adxSuccess);
        var adxConnected = pendingOffline == 0
                           && !adxReportsFailure
                           && (_windowActivityIngestor.IsAdxConnected || _systemStateIngestor.IsAdxConnected);
        var fullyOnline = apiConnected && adxConnected;

        statusDotLabel.ForeColor = fullyOnline ? Color.ForestGreen : Color.Goldenrod;
        statusTextLabel.Text = fullyOnline ? "Online" : "Offline mode";
        var tooltip = new System.Text.StringBuilder();
        tooltip.Append("API: ").Append(apiConnected ? "Online" : "Offline");
        // Times are shown in local time as HH:mm:ss, and each "last success" part is left out
        // while no success has been recorded.
        if (_agentService.LastApiSuccessUtc is { } apiSuccess)
        {
            tooltip.Append(" | Last API success: ").Append(apiSuccess.ToLocalTime().ToString("HH:mm:ss"));
        }
        tooltip.AppendLine();
        tooltip.Append("Database: ").Append(adxConnected ? "Online" : "Offline");
        if (adxSuccess is { } adxOk)
        {
            tooltip.Append(" | Last database success: ").Append(adxOk.ToLocalTime().ToString("HH:mm:ss"));
        }
        tooltip.AppendLine();
        tooltip.Append("Queued offline payloads: ").Append(pendingOffline);
        if (!string.IsNullOrWhiteSpace(_agentService.LastApiFailure))
        {
            tooltip.AppendLine();
            tooltip.Append("Last API issue: ").Append(_agentService.LastApiFailure);
        }
        // Both labels get the same text, so hovering over either the dot or the word shows the
        // details.
        statusToolTip.SetToolTip(statusDotLabel, tooltip.ToString());
        statusToolTip.SetToolTip(statusTextLabel, tooltip.ToString());
    }

    /// <summary>
    /// Null means "never happened": one null returns the other value, and two nulls return null.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (left is null)
        {
            return right;
        }

        if (right is null)
        {
            return left;
        }

        return left >= right ? left : right;
    }

    /// <summary>
    /// Log lines can arrive from any thread, so the append is passed to the text box's UI thread
    /// when needed.
    /// </summary>
    private void OnUiLogLineAdded(string line)
    {
        if (logTextBox.InvokeRequired)
        {
            logTextBox.BeginInvoke(() => AppendLine(line));
            return;
        }

        AppendLine(line);
    }

    private void OnAgentStateChanged(object? sender, AgentStateChangedEventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => UpdateRegisterButton(e.State));
            return;
        }

        UpdateRegisterButton(e.State);
    }

    private void UpdateRegisterButton(AgentClientState state)
    {
        // Registration is offered only while the state is Pending and a non-blank pending id
        // exists.
        var showRegister = state.State == RegistrationState.Pending
                           && !string.IsNullOrWhiteSpace(state.PendingId);
        registerButton.Visible = showRegister;
        ArrangeActionButtons(showRegister);
        if (showRegister)
        {
            // Repeated Pending updates leave a running flash as it is, so it is not started again.
            if (!_registerFlashTimer.Enabled)
            {
                _registerFlashTimer.Start();
            }
            return;
        }

        // Leaving the pending state stops the flash and restores the button's normal colour, even
        // if it stopped during the green phase.
        _registerFlashTimer.Stop();
        _registerFlashOn = false;
        registerButton.UseVisualStyleBackColor = true;
        registerButton.BackColor = _registerDefaultBackColor;
    }

    /// <summary>
    /// With Register shown, the order is Register, Open App, Hide, Stop. Without it, Open App and
    /// Hide move up to slots one and two, the hidden Register button is parked in slot three, and
    /// Stop stays in slot four.
    /// </summary>
    private void ArrangeActionButtons(bool showRegister)
    {
        if (showRegister)
        {
            registerButton.Location = FirstActionButtonLocation;
            openAppButton.Location = SecondActionButtonLocation;
            hideButton.Location = ThirdActionButtonLocation;
            stopButton.Location = FourthActionButtonLocation;
            UpdateStopWarningPosition();
            return;
        }

        openAppButton.Location = FirstActionButtonLocation;
        hideButton.Location = SecondActionButtonLocation;
        stopButton.Location = FourthActionButtonLocation;
        registerButton.Location = ThirdActionButtonLocation;
        UpdateStopWarningPosition();
    }

    private void UpdateStopWarningPosition()
    {
        // Centres the 16-pixel icon on the button. Example: Top 270, Height 32 gives y = 270 + (32
        // − 16) / 2 = 278, and x = Right 144 + 8 = 152, matching the designer position.
        var y = stopButton.Top + ((stopButton.Height - stopWarningPictureBox.Height) / 2);
        stopWarningPictureBox.Location = new Point(stopButton.Right + 8, y);
    }

    private void HideToTray()
    {
        Hide();
        _logger.LogDebug("Agent tray form hidden to tray.");
    }

    /// <summary>
    /// Builds a modal dialog on the fly. Only the Stop Agent button, or Enter through AcceptButton,
    /// returns Yes; Cancel, Escape or closing the dialog returns another result, which the caller
    /// treats as a cancel.
    /// </summary>
    private DialogResult ShowStopConfirmationDialog()
    {
        using var dialog = new Form
        {
            Text = "Stop DraraTra Agent",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(520, 210)
        };

        var titleLabel = new Label
        {
            AutoSize = false,
            Location = new Point(20, 18),
            Size = new Size(480, 22),
            Text = "Are you sure you want to stop the agent?"
        };

        var warningLabel = new Label
        {
            AutoSize = false,
            Location = new Point(20, 56),
            Size = new Size(480, 40),
            ForeColor = Color.Firebrick,
            Text = "WARNING: No data will be collected if you stop the agent."
        };

        var hintLabel = new Label
        {
            AutoSize = false,
            Location = new Point(20, 98),
            Size = new Size(480, 44),
            Text = "If you want to hide it, use the Hide button or click the cross on the top right."
        };

        var yesButton = new Button
        {
            Text = "Stop Agent",
            DialogResult = DialogResult.Yes,
            Location = new Point(304, 160),
            Size = new Size(96, 32)
        };

        var cancelButton = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.No,
            Location = new Point(406, 160),
            Size = new Size(90, 32)
        };

        dialog.Controls.Add(titleLabel);
        dialog.Controls.Add(warningLabel);
        dialog.Controls.Add(hintLabel);
        dialog.Controls.Add(yesButton);
        dialog.Controls.Add(cancelButton);
        dialog.AcceptButton = yesButton;
        dialog.CancelButton = cancelButton;

        // Passing this form as owner lets CenterParent center the dialog over it; the using block
        // disposes the dialog after it closes.
        return dialog.ShowDialog(this);
    }

    /// <summary>
    /// Skips ticks while the button is hidden. Each tick alternates between light green and the
    /// saved default, and UseVisualStyleBackColor must be false for BackColor to show.
    /// </summary>
    private void RegisterFlashTimer_Tick(object? sender, EventArgs e)
    {
        if (!registerButton.Visible)
        {
            return;
        }

        _registerFlashOn = !_registerFlashOn;
        registerButton.UseVisualStyleBackColor = false;
        registerButton.BackColor = _registerFlashOn
            ? Color.FromArgb(176, 240, 190)
            : _registerDefaultBackColor;
    }

    private void AppendLine(string line)
    {
        // A separator goes only between lines, so the box never starts with a blank line.
        if (logTextBox.TextLength > 0)
        {
            logTextBox.AppendText(Environment.NewLine);
        }

        logTextBox.AppendText(line);
    }

    /// <summary>
    /// Unsubscribing stops the services from calling into a closed form. The timers are stopped and
    /// disposed, and the tray icon is disposed so it leaves the notification area.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _uiLogStore.LineAdded -= OnUiLogLineAdded;
        _agentService.StateChanged -= OnAgentStateChanged;
        _agentService.ApiConnectivityChanged -= OnConnectivityChanged;
        _windowActivityIngestor.ConnectivityChanged -= OnConnectivityChanged;
        _systemStateIngestor.ConnectivityChanged -= OnConnectivityChanged;
        _registerFlashTimer.Stop();
        _registerFlashTimer.Tick -= RegisterFlashTimer_Tick;
        _registerFlashTimer.Dispose();
        _connectivityRefreshTimer.Stop();
        _connectivityRefreshTimer.Tick -= ConnectivityRefreshTimer_Tick;
        _connectivityRefreshTimer.Dispose();
        // These images and the tray icon were created by this form and are released here.
        avatarPictureBox.Image?.Dispose();
        stopWarningPictureBox.Image?.Dispose();
        notifyIcon.Dispose();
        base.OnFormClosed(e);
    }

    private void SignalLauncherShutdown()
    {
        try
        {
            // OpenExisting throws WaitHandleCannotBeOpenedException when no event with this name
            // exists, which the first catch treats as nothing to stop.
            using var stopEvent = EventWaitHandle.OpenExisting(LauncherStopEventName);
            stopEvent.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // Launcher is not attached; nothing to shut down.
        }
        catch (Exception ex)
        {
            // Other failures only produce a debug log, so the form still closes.
            _logger.LogDebug(ex, "Failed to signal launcher shutdown.");
        }
    }

    /// <summary>
    /// The components container owns the tray menu, the tray icon and the tooltip, so disposing it
    /// releases them along with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds and positions every control, attaches the click and close handlers, and adds the
    /// controls to the form. Layout is suspended until all properties are set, and the picture
    /// boxes sit between BeginInit and EndInit, so they are not refreshed partway through setup.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        trayMenu = new ContextMenuStrip(components);
        trayOpen = new ToolStripMenuItem();
        trayOpenLogLocation = new ToolStripMenuItem();
        trayStop = new ToolStripMenuItem();
        notifyIcon = new NotifyIcon(components);
        avatarPictureBox = new PictureBox();
        statusDotLabel = new Label();
        statusTextLabel = new Label();
        openAppButton = new Button();
        hideButton = new Button();
        linkHome = new LinkLabel();
        linkApp = new LinkLabel();
        linkApi = new LinkLabel();
        stopButton = new Button();
        stopWarningPictureBox = new PictureBox();
        registerButton = new Button();
        showAgentOnStartCheckBox = new CheckBox();
        logsHintLabel = new Label();
        logTextBox = new TextBox();
        statusToolTip = new ToolTip(components);
        ((System.ComponentModel.ISupportInitialize)avatarPictureBox).BeginInit();
        ((System.ComponentModel.ISupportInitialize)stopWarningPictureBox).BeginInit();
        SuspendLayout();
        //
        // trayMenu
        //
        trayMenu.Items.AddRange(new ToolStripItem[] { trayOpen, trayOpenLogLocation, trayStop });
        //
        // trayOpen
        //
        trayOpen.Name = "trayOpen";
        trayOpen.Size = new Size(180, 22);
        trayOpen.Text = "Open";
        trayOpen.Click += trayOpen_Click;
        //
        // trayOpenLogLocation
        //
        trayOpenLogLocation.Name = "trayOpenLogLocation";
        trayOpenLogLocation.Size = new Size(180, 22);
        trayOpenLogLocation.Text = "Open Log Location";
        trayOpenLogLocation.Click += trayOpenLogLocation_Click;
        //
        // trayStop
        //
        trayStop.Name = "trayStop";
        trayStop.Size = new Size(180, 22);
        trayStop.Text = "Stop";
        trayStop.Click += trayStop_Click;
        //
        // notifyIcon
        //
        notifyIcon.ContextMenuStrip = trayMenu;
        notifyIcon.Text = "DraraTra Agent";
        notifyIcon.Visible = true;
        notifyIcon.DoubleClick += notifyIcon_DoubleClick;
        //
        // avatarPictureBox
        //
        avatarPictureBox.Location = new Point(24, 24);
        avatarPictureBox.Name = "avatarPictureBox";
        avatarPictureBox.Size = new Size(96, 96);
        avatarPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
        avatarPictureBox.TabIndex = 0;
        avatarPictureBox.TabStop = false;
        //
        // statusDotLabel
        //
        statusDotLabel.AutoSize = true;
        statusDotLabel.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        statusDotLabel.Location = new Point(126, 24);
        statusDotLabel.Name = "statusDotLabel";
        statusDotLabel.Size = new Size(17, 20);
        statusDotLabel.TabIndex = 8;
        statusDotLabel.Text = "●";
        //
        // statusTextLabel
        //
        statusTextLabel.AutoSize = true;
        statusTextLabel.Location = new Point(145, 28);
        statusTextLabel.Name = "statusTextLabel";
        statusTextLabel.Size = new Size(77, 15);
        statusTextLabel.TabIndex = 9;
        statusTextLabel.Text = "Offline mode";
        //
        // openAppButton
        //
        openAppButton.Location = new Point(24, 136);
        openAppButton.Name = "openAppButton";
        openAppButton.Size = new Size(120, 32);
        openAppButton.TabIndex = 1;
        openAppButton.Text = "Open App";
        openAppButton.UseVisualStyleBackColor = true;
        openAppButton.Click += openAppButton_Click;
        //
        // hideButton
        //
        hideButton.Location = new Point(24, 176);
        hideButton.Name = "hideButton";
        hideButton.Size = new Size(120, 32);
        hideButton.TabIndex = 2;
        hideButton.Text = "Hide";
        hideButton.UseVisualStyleBackColor = true;
        hideButton.Click += hideButton_Click;
        //
        // linkHome
        //
        linkHome.AutoSize = true;
        linkHome.Location = new Point(24, 320);
        linkHome.Name = "linkHome";
        linkHome.Size = new Size(40, 15);
        linkHome.TabIndex = 4;
        linkHome.TabStop = true;
        linkHome.Text = "Home";
        linkHome.LinkClicked += linkHome_LinkClicked;
        //
        // linkApp
        //
        linkApp.AutoSize = true;
        linkApp.Location = new Point(24, 348);
        linkApp.Name = "linkApp";
        linkApp.Size = new Size(27, 15);
        linkApp.TabIndex = 5;
        linkApp.TabStop = true;
        linkApp.Text = "App";
        linkApp.LinkClicked += linkApp_LinkClicked;
        //
        // linkApi
        //
        linkApi.AutoSize = true;
        linkApi.Location = new Point(24, 376);
        linkApi.Name = "linkApi";
        linkApi.Size = new Size(24, 15);
        linkApi.TabIndex = 6;
        linkApi.TabStop = true;
        linkApi.Text = "API";
        linkApi.LinkClicked += linkApi_LinkClicked;
        //
        // stopButton
        //
        stopButton.Location = new Point(24, 270);
        stopButton.Name = "stopButton";
        stopButton.Size = new Size(120, 32);
        stopButton.TabIndex = 3;
        stopButton.Text = "Stop";
        stopButton.UseVisualStyleBackColor = true;
        stopButton.Click += trayStop_Click;
        //
        // stopWarningPictureBox
        //
        stopWarningPictureBox.Location = new Point(152, 278);
        stopWarningPictureBox.Name = "stopWarningPictureBox";
        stopWarningPictureBox.Size = new Size(16, 16);
        stopWarningPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
        stopWarningPictureBox.TabIndex = 4;
        stopWarningPictureBox.TabStop = false;
        //
        // registerButton
        //
        registerButton.Location = new Point(24, 218);
        registerButton.Name = "registerButton";
        registerButton.Size = new Size(120, 32);
        registerButton.TabIndex = 5;
        registerButton.Text = "Register";
        registerButton.UseVisualStyleBackColor = true;
        registerButton.Visible = false;
        registerButton.Click += registerButton_Click;
        //
        // showAgentOnStartCheckBox
        //
        showAgentOnStartCheckBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        showAgentOnStartCheckBox.AutoSize = true;
        showAgentOnStartCheckBox.Location = new Point(24, 424);
        showAgentOnStartCheckBox.Name = "showAgentOnStartCheckBox";
        showAgentOnStartCheckBox.Size = new Size(140, 19);
        showAgentOnStartCheckBox.TabIndex = 10;
        showAgentOnStartCheckBox.Text = "Show agent on start";
        showAgentOnStartCheckBox.UseVisualStyleBackColor = true;
        showAgentOnStartCheckBox.CheckedChanged += showAgentOnStartCheckBox_CheckedChanged;
        //
        // logsHintLabel
        //
        logsHintLabel.AutoSize = true;
        logsHintLabel.Location = new Point(280, 9);
        logsHintLabel.Name = "logsHintLabel";
        logsHintLabel.Size = new Size(162, 15);
        logsHintLabel.TabIndex = 7;
        logsHintLabel.Text = "See the agent working LIVE...";
        //
        // logTextBox
        //
        logTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        logTextBox.Location = new Point(280, 24);
        logTextBox.Multiline = true;
        logTextBox.Name = "logTextBox";
        logTextBox.ReadOnly = true;
        logTextBox.ScrollBars = ScrollBars.Vertical;
        logTextBox.Size = new Size(488, 390);
        logTextBox.TabIndex = 5;
        //
        // AgentTrayForm
        //
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Controls.Add(logsHintLabel);
        Controls.Add(logTextBox);
        Controls.Add(linkApi);
        Controls.Add(linkApp);
        Controls.Add(linkHome);
        Controls.Add(showAgentOnStartCheckBox);
        Controls.Add(registerButton);
        Controls.Add(stopWarningPictureBox);
        Controls.Add(stopButton);
        Controls.Add(hideButton);
        Controls.Add(openAppButton);
        Controls.Add(statusTextLabel);
        Controls.Add(statusDotLabel);
        Controls.Add(avatarPictureBox);
        StartPosition = FormStartPosition.CenterScreen;
        Text = "DraraTra Agent";
        FormClosing += AgentTrayForm_FormClosing;
        ((System.ComponentModel.ISupportInitialize)avatarPictureBox).EndInit();
        ((System.ComponentModel.ISupportInitialize)stopWarningPictureBox).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
