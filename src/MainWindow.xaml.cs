/*
 * Runs the main window of a tray-resident camera publisher that hosts a WebView2 page to do the
 * actual capture and streaming, and exchanges JSON messages with it through SendCommand and
 * WebMessageReceived. The active Steam account is polled every 10 seconds and pushed to the page.
 * If the account changes during a broadcast, the page reconnects under the new account. Control
 * requests from the local control server and from startup arguments run on the UI thread through
 * HandleControl, which can queue a start until the page, a camera and a Steam account are all
 * available. A downloaded update waits while the camera is live or about to start, then installs
 * with the current session and tray state as restart arguments. Closing the window only hides it;
 * shutting down goes through ExitApplication.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace PraxisCameraWindows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Host name mapped to the extracted web asset folder, so the page is served over https from
    /// local files.
    /// </summary>
    private const string VirtualHost = "praxis-camera.local";
    /// <summary>
    /// Sent to the page as its API base and used as the root of the download link when an update
    /// cannot install itself.
    /// </summary>
    private static readonly string ApiBaseUrl = UpdateService.PortalUrl;
    private readonly NotifyIcon _trayIcon;
    private SteamIdentity? _steamIdentity;
    private bool _exitRequested;
    private bool _webReady;
    /// <summary>
    /// Mirrors the last "publishing" message from the page, so it follows the page's real state
    /// rather than button presses.
    /// </summary>
    private bool _publishing;
    /// <summary>
    /// Set when the Steam account changes mid-broadcast so the next detected account resumes it;
    /// while set, updates stay deferred.
    /// </summary>
    private bool _resumeAfterSteamChange;
    /// <summary>
    /// These three hold the parameters of the last accepted start, replayed by the
    /// steam-identity-changed command.
    /// </summary>
    private string _lastSessionCode = "";
    private string _lastCameraDeviceId = "";
    private string _lastQuality = "720p30";
    private readonly DispatcherTimer _steamAccountTimer;
    /// <summary>
    /// Cancelled on exit, which stops the control server and any update download in progress.
    /// </summary>
    private readonly CancellationTokenSource _controlStop = new();
    private readonly IReadOnlyList<CameraControlRequest> _startupRequests;
    /// <summary>
    /// True while a remote or startup start waits for the page, a camera and a Steam account;
    /// TryStartPending consumes it.
    /// </summary>
    private bool _remoteStartPending;
    /// <summary>
    /// Latest status text, returned to control clients by the "status" command and in every
    /// response.
    /// </summary>
    private string _statusMessage = "Initializing camera engine...";
    private readonly bool _startInTray;
    private readonly DispatcherTimer _updateTimer;
    /// <summary>
    /// Hidden until ShowUpdateMenu gives it text; it keeps its fixed slot in the tray menu.
    /// </summary>
    private readonly ToolStripMenuItem _updateMenuItem = new() { Visible = false };
    private bool _updateCheckRunning;
    private PreparedUpdate? _pendingUpdate;
    /// <summary>
    /// Action run by the update menu item, swapped per call instead of stacking Click handlers.
    /// </summary>
    private Action? _updateMenuClick;

    /// <summary>
    /// Flags for SetThreadExecutionState; Continuous keeps the setting until the next call, and
    /// Continuous alone clears the other requirements.
    /// </summary>
    [Flags]
    private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000
    }

    [DllImport("kernel32.dll")]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState state);

    /// <summary>
    /// Only builds timers and the tray icon; work that needs the loaded window or the WebView waits
    /// for OnLoaded.
    /// </summary>
    public MainWindow(IReadOnlyList<CameraControlRequest>? startupRequests = null, bool startInTray = false)
    {
        InitializeComponent();
        _startupRequests = startupRequests ?? Array.Empty<CameraControlRequest>();
        _startInTray = startInTray;
        _trayIcon = CreateTrayIcon();
        _steamAccountTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _steamAccountTimer.Tick += (_, _) => CheckForSteamAccountChange();
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _updateTimer.Tick += async (_, _) =>
        {
            // The first tick fires 15 seconds after start; the interval is switched before
            // awaiting, so later checks are six hours apart.
            _updateTimer.Interval = TimeSpan.FromHours(6);
            await CheckForUpdateAsync();
        };
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    /// <summary>
    /// Steam detection and the control server start before the WebView exists. Commands sent before
    /// the page reports ready are dropped, but start requests stay pending.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        DetectSteamIdentity();
        _steamAccountTimer.Start();
        _updateTimer.Start();
        // Not awaited; it confirms the running version as healthy once the page has reported
        // ready.
        _ = ConfirmUpdateWhenHealthyAsync();
        // Each request is marshalled onto the UI thread, because HandleControl reads and writes
        // WPF controls; the server receives the response task.
        CameraControlServer.Start(request => Dispatcher.InvokeAsync(() => HandleControl(request)).Task, _controlStop.Token);
        // _webReady is still false here, so startup start requests become pending rather than
        // starting immediately.
        foreach (var startupRequest in _startupRequests)
            HandleControl(startupRequest);

        try
        {
            var webRoot = WebAssetService.EnsureExtracted();
            // These switches keep timers and rendering running while the window is hidden in the
            // tray or covered, so streaming continues.
            var options = new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Praxis Camera", "WebView2"),
                options: options);
            await CameraWebView.EnsureCoreWebView2Async(environment);
            CameraWebView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            CameraWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, webRoot, CoreWebView2HostResourceAccessKind.Allow);
            CameraWebView.CoreWebView2.PermissionRequested += (_, args) =>
            {
                // Camera and microphone are granted without a prompt; other permission kinds keep
                // their default state.
                if (args.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone)
                    args.State = CoreWebView2PermissionState.Allow;
            };
            CameraWebView.CoreWebView2.WebMessageReceived += WebMessageReceived;
            CameraWebView.CoreWebView2.ProcessFailed += (_, args) =>
                WriteDiagnostic($"WebView2 process failed: {args.ProcessFailedKind}");
            // Navigation comes after every handler is attached, so the page's "ready" message is
            // received.
            CameraWebView.Source = new Uri($"https://{VirtualHost}/camera.html");
            // The window is hidden only after setup succeeds; on failure it stays visible to show
            // the error status.
            if (_startInTray)
                Hide();
        }
        catch (Exception exception)
        {
            SetStatus("Camera engine failed: " + exception.Message, "error");
        }
    }

    private NotifyIcon CreateTrayIcon()
    {
        // Menu order is the disabled version label, the update slot, Open, Stop and Exit, with
        // separators between groups.
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Praxis Camera " + UpdateService.CurrentVersionText) { Enabled = false });
        menu.Items.Add(_updateMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Praxis Camera", null, (_, _) => ShowFromTray());
        menu.Items.Add("Stop camera", null, (_, _) => Dispatcher.Invoke(StopCameraByUser));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());
        var executablePath = Environment.ProcessPath;
        // Falls back to the generic application icon when the process path is unknown or yields no
        // icon.
        var executableIcon = executablePath is null ? null : System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
        var icon = new NotifyIcon
        {
            Icon = executableIcon ?? System.Drawing.SystemIcons.Application,
            Text = "Praxis Camera",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => ShowFromTray();
        // A left click opens the window like a double click does; a right click still shows the
        // context menu.
        icon.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
                ShowFromTray();
        };
        return icon;
    }

    private void DetectSteamIdentity()
    {
        ApplySteamIdentity(SteamIdentityService.DetectActiveUser());
    }

    /// <summary>
    /// Recomputes whether Start is enabled from identity, page readiness, publishing state and
    /// camera selection. It pushes the identity once the page is ready, then retries a pending
    /// start that may have been waiting only for an account.
    /// </summary>
    private void ApplySteamIdentity(SteamIdentity? identity)
    {
        _steamIdentity = identity;
        SteamNameText.Text = _steamIdentity?.PersonaName ?? "No active Steam account detected";
        SteamIdText.Text = _steamIdentity?.SteamId64 ?? "Open and sign in to Steam, then click Refresh.";
        StartButton.IsEnabled = _steamIdentity is not null && _webReady && !_publishing &&
            CameraComboBox.SelectedValue is string { Length: > 0 };
        if (_webReady)
            SendIdentity();
        TryStartPending();
    }

    /// <summary>
    /// Accounts are compared by SteamId64. Two nulls, or the same ID, return early, and a renamed
    /// persona under the same ID only refreshes the labels.
    /// </summary>
    private void CheckForSteamAccountChange()
    {
        var detected = SteamIdentityService.DetectActiveUser();
        var previousSteamId = _steamIdentity?.SteamId64;
        if (detected?.SteamId64 == previousSteamId)
        {
            if (detected is not null && detected.PersonaName != _steamIdentity?.PersonaName)
                ApplySteamIdentity(detected);
            return;
        }

        // Also true when an earlier sign-out interrupted a broadcast, so a sequence of account A,
        // signed out, then account B still resumes as B.
        var wasPublishing = _publishing || _resumeAfterSteamChange;
        if (_publishing)
            _resumeAfterSteamChange = true;
        ApplySteamIdentity(detected);

        // On sign-out the page drops the identity, but the resume flag stays set for the next
        // account.
        if (detected is null)
        {
            if (wasPublishing)
            {
                SendCommand(new { type = "steam-identity-lost" });
                SetStatus("Steam account signed out. Waiting for a new account to reconnect...", "working");
            }
            return;
        }

        // Resumes only if an earlier start recorded a session code and camera; the flag is cleared
        // first so each change resumes once.
        if (wasPublishing && !string.IsNullOrWhiteSpace(_lastSessionCode) && !string.IsNullOrWhiteSpace(_lastCameraDeviceId))
        {
            _resumeAfterSteamChange = false;
            SendCommand(new
            {
                type = "steam-identity-changed",
                code = _lastSessionCode,
                deviceId = _lastCameraDeviceId,
                quality = _lastQuality,
                steamId64 = detected.SteamId64,
                personaName = detected.PersonaName ?? detected.SteamId64
            });
            // A null previous ID means the account reappeared after a sign-out, not a switch
            // between accounts.
            SetStatus(
                previousSteamId is null
                    ? "Steam account detected: " + (detected.PersonaName ?? detected.SteamId64) + ". Reconnecting..."
                    : "Steam account changed. Reconnecting as " + (detected.PersonaName ?? detected.SteamId64) + "...",
                "working");
        }
    }

    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages without a "type" property are ignored, and unknown types fall through the
        // switch.
        using var document = JsonDocument.Parse(args.WebMessageAsJson);
        if (!document.RootElement.TryGetProperty("type", out var typeValue))
            return;

        switch (typeValue.GetString())
        {
            // Marks the page ready, sends the identity and asks for cameras; Start stays disabled
            // until the "cameras" reply re-enables it.
            case "ready":
                _webReady = true;
                StartButton.IsEnabled = false;
                SendIdentity();
                SendCommand(new { type = "enumerate-cameras" });
                break;
            case "cameras":
                // Missing labels become "Camera" and entries with blank device IDs are dropped.
                var devices = document.RootElement.GetProperty("devices")
                    .EnumerateArray()
                    .Select(device => new CameraDevice(
                        device.GetProperty("deviceId").GetString() ?? "",
                        device.GetProperty("label").GetString() ?? "Camera"))
                    .Where(camera => !string.IsNullOrWhiteSpace(camera.DeviceId))
                    .ToList();
                var selectedId = CameraComboBox.SelectedValue as string;
                CameraComboBox.ItemsSource = devices;
                // Keeps the previous selection if it is still listed, otherwise the first device,
                // otherwise null. For example, with "b" selected, list [a, b] keeps b and list [a]
                // picks a.
                CameraComboBox.SelectedValue = devices.Any(camera => camera.DeviceId == selectedId)
                    ? selectedId
                    : devices.FirstOrDefault()?.DeviceId;
                StartButton.IsEnabled = !_publishing && _steamIdentity is not null &&
                    CameraComboBox.SelectedValue is string { Length: > 0 };
                // The camera list may be the last missing piece for a queued start.
                TryStartPending();
                break;
            case "status":
                SetStatus(
                    document.RootElement.GetProperty("message").GetString() ?? "",
                    document.RootElement.TryGetProperty("level", out var level) ? level.GetString() : null);
                break;
            case "log":
                WriteDiagnostic(document.RootElement.GetProperty("message").GetString() ?? "");
                break;
            case "publishing":
                // The page-reported state drives keep-awake and both buttons; once publishing
                // ends, a deferred update gets another chance to install.
                _publishing = document.RootElement.GetProperty("value").GetBoolean();
                KeepAwake(_publishing);
                StartButton.IsEnabled = !_publishing && _steamIdentity is not null &&
                    CameraComboBox.SelectedValue is string { Length: > 0 };
                StopButton.IsEnabled = _publishing;
                if (!_publishing)
                    InstallPendingUpdate();
                break;
        }
    }

    /// <summary>
    /// Waits at least 30 seconds, then polls every 5 seconds until the page is ready; exiting stops
    /// the wait without confirming.
    /// </summary>
    private async Task ConfirmUpdateWhenHealthyAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        while (!_webReady)
        {
            if (_exitRequested)
                return;
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
        UpdateService.ConfirmHealthy();
    }

    private async Task CheckForUpdateAsync()
    {
        // Skips when a check is already running, an update is already held, or the app is exiting.
        if (_updateCheckRunning || _pendingUpdate is not null || _exitRequested)
            return;
        _updateCheckRunning = true;
        try
        {
            var update = await UpdateService.PrepareAsync(_controlStop.Token);
            if (update is null)
                return;
            WriteDiagnostic("Update " + update.Version + " downloaded.");
            _pendingUpdate = update;
            InstallPendingUpdate();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            WriteDiagnostic("Update check failed: " + exception.Message);
        }
        finally
        {
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// Has three outcomes: offer the download page when self-install is impossible, defer while the
    /// camera is live, pending or resuming, or install and exit.
    /// </summary>
    private void InstallPendingUpdate()
    {
        var update = _pendingUpdate;
        if (update is null || _exitRequested)
            return;
        if (!UpdateService.CanInstall())
        {
            ShowUpdateMenu("Download Praxis Camera " + update.Version, () => OpenUrl(ApiBaseUrl + "/downloads"));
            return;
        }
        if (_publishing || _remoteStartPending || _resumeAfterSteamChange)
        {
            ShowUpdateMenu("Update " + update.Version + " installs when the camera stops");
            return;
        }

        var arguments = new List<string>();
        // Passes the session so the restarted instance rejoins it, e.g. code ABC gives "--session
        // ABC --quality 720p30". An empty box gives "" and adds nothing.
        var code = ParseSessionCode(SessionTokenTextBox.Text);
        if (code.Length > 0)
            arguments.AddRange(["--session", code, "--quality", SelectedQuality()]);
        // A hidden window restarts hidden.
        if (!IsVisible)
            arguments.Add("--tray");

        if (!UpdateService.Install(update, arguments, out var failure))
        {
            // Dropping the failed update lets a later timer tick download again, since
            // CheckForUpdateAsync skips while one is held.
            _pendingUpdate = null;
            WriteDiagnostic("Update " + update.Version + " could not be installed: " + failure);
            return;
        }
        WriteDiagnostic("Restarting into version " + update.Version + ".");
        // Install already ran, so exiting must not try it again.
        ExitApplication(installUpdate: false);
    }

    /// <summary>
    /// Removing the handler before re-adding keeps at most one subscription however often this is
    /// called; without an action the item is shown disabled.
    /// </summary>
    private void ShowUpdateMenu(string text, Action? onClick = null)
    {
        _updateMenuItem.Text = text;
        _updateMenuItem.Enabled = onClick is not null;
        _updateMenuItem.Visible = true;
        _updateMenuItem.Click -= UpdateMenuItem_Click;
        _updateMenuClick = onClick;
        if (onClick is not null)
            _updateMenuItem.Click += UpdateMenuItem_Click;
    }

    private void UpdateMenuItem_Click(object? sender, EventArgs e)
    {
        _updateMenuClick?.Invoke();
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute makes the operating system open the URL with its default handler instead
        // of treating it as an executable.
        var startInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
        System.Diagnostics.Process.Start(startInfo)?.Dispose();
    }

    private void SendIdentity()
    {
        if (_steamIdentity is null)
            return;
        SendCommand(new
        {
            type = "identity",
            steamId64 = _steamIdentity.SteamId64,
            personaName = _steamIdentity.PersonaName ?? _steamIdentity.SteamId64,
            apiBaseUrl = ApiBaseUrl
        });
    }

    /// <summary>
    /// Commands are dropped before the page is ready; the "ready" handler later sends identity and
    /// asks for the camera list.
    /// </summary>
    private void SendCommand(object command)
    {
        if (!_webReady || CameraWebView.CoreWebView2 is null)
            return;
        CameraWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(command));
    }

    private void RefreshSteam_Click(object sender, RoutedEventArgs e)
    {
        CheckForSteamAccountChange();
    }

    private void RefreshCameras_Click(object sender, RoutedEventArgs e)
    {
        SendCommand(new { type = "enumerate-cameras" });
    }

    private void CameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored; otherwise the page previews the chosen camera at the
        // current quality.
        if (CameraComboBox.SelectedValue is not string deviceId || string.IsNullOrWhiteSpace(deviceId))
            return;
        SendCommand(new { type = "preview", deviceId, quality = SelectedQuality() });
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // A manual start cancels any queued remote start so it cannot fire again later.
        _remoteStartPending = false;
        StartCamera();
    }

    /// <summary>
    /// Checks Steam, camera and session code in that order; the first failure sets an error status
    /// and returns false. True means the start command was sent, and publishing begins only when
    /// the page reports it.
    /// </summary>
    private bool StartCamera()
    {
        if (_steamIdentity is null)
        {
            SetStatus("Sign in to Steam before starting the camera.", "error");
            return false;
        }
        if (CameraComboBox.SelectedValue is not string cameraDeviceId || string.IsNullOrWhiteSpace(cameraDeviceId))
        {
            SetStatus("Select a camera first.", "error");
            return false;
        }
        var code = ParseSessionCode(SessionTokenTextBox.Text);
        if (string.IsNullOrWhiteSpace(code))
        {
            SetStatus("Enter a valid camera link or session code.", "error");
            return false;
        }
        // Recorded for replay by the reconnect after a Steam account change.
        _lastSessionCode = code;
        _lastCameraDeviceId = cameraDeviceId;
        _lastQuality = SelectedQuality();
        _resumeAfterSteamChange = false;
        SendCommand(new
        {
            type = "start",
            code,
            deviceId = cameraDeviceId,
            quality = _lastQuality,
            steamId64 = _steamIdentity.SteamId64,
            personaName = _steamIdentity.PersonaName ?? _steamIdentity.SteamId64
        });
        return true;
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        StopCameraByUser();
    }

    /// <summary>
    /// Clears both the pending and resume flags so a later camera list or account change does not
    /// undo the stop.
    /// </summary>
    private void StopCameraByUser()
    {
        _remoteStartPending = false;
        _resumeAfterSteamChange = false;
        SendCommand(new { type = "stop" });
    }

    private bool TryStartPending()
    {
        if (!_remoteStartPending || !_webReady || _steamIdentity is null ||
            CameraComboBox.SelectedValue is not string { Length: > 0 })
            return false;
        // Cleared before starting, so a failed validation is not retried on every later event; the
        // reason stays in the status.
        _remoteStartPending = false;
        return StartCamera();
    }

    /// <summary>
    /// If TryStartPending fails but the flag was cleared, StartCamera rejected the input and
    /// _statusMessage holds why. Otherwise it reports the first missing prerequisite, checked in
    /// the order page, camera, Steam.
    /// </summary>
    private string RequestStart()
    {
        _resumeAfterSteamChange = false;
        _remoteStartPending = true;
        if (TryStartPending())
            return "Camera starting";
        if (!_remoteStartPending)
            return _statusMessage;
        if (!_webReady)
            return "Camera will start when the camera engine is ready";
        if (CameraComboBox.SelectedValue is not string { Length: > 0 })
            return "Camera will start when a camera is detected";
        return "Camera will start when a player signs in to Steam";
    }

    private CameraControlResponse HandleControl(CameraControlRequest request)
    {
        var success = true;
        string message;
        // Quality is applied before any command so a start uses it; tags matching no item leave
        // the selection unchanged.
        if (request.Quality is not null)
        {
            var item = QualityComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(candidate => candidate.Tag?.ToString() == request.Quality);
            if (item is not null)
                QualityComboBox.SelectedItem = item;
        }

        var action = request.Command.ToLowerInvariant();
        switch (action)
        {
            // The when clause covers both words. "session" with a code only fills the box unless
            // the camera is live or a start is queued, in which case it restarts with the new
            // code.
            case "start" or "session" when request.Session is not null:
                var requestCode = ParseSessionCode(request.Session);
                if (string.IsNullOrWhiteSpace(requestCode))
                {
                    success = false;
                    message = "Invalid camera link or session code";
                    break;
                }
                SessionTokenTextBox.Text = requestCode;
                message = action == "start" || _publishing || _remoteStartPending
                    ? RequestStart()
                    : "Session set to " + SessionTokenTextBox.Text;
                break;
            // Reached only for "session" with no code.
            case "session":
                success = false;
                message = "No session code given";
                break;
            // "start" without a code uses whatever is already in the session box.
            case "start":
                message = RequestStart();
                break;
            case "stop":
                StopCameraByUser();
                message = "Camera stopped";
                break;
            case "show":
                ShowFromTray();
                message = "Window shown";
                break;
            case "status":
                message = _statusMessage;
                break;
            default:
                success = false;
                message = "Unknown command '" + request.Command + "'";
                break;
        }

        // Snapshots state right after the command; after a start, "publishing" is still false
        // until the page reports otherwise.
        var code = ParseSessionCode(SessionTokenTextBox.Text);
        return new CameraControlResponse(
            success,
            message,
            _publishing,
            _remoteStartPending,
            code.Length == 0 ? null : code,
            _steamIdentity?.PersonaName ?? _steamIdentity?.SteamId64,
            (CameraComboBox.SelectedItem as CameraDevice)?.Label,
            _statusMessage);
    }

    private string SelectedQuality() => (QualityComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "720p30";

    /// <summary>
    /// An absolute URL yields its "session" query value, trimmed and uppercased, or "" if absent;
    /// other text is trimmed of slashes and uppercased. For example, " abc1/ " becomes "ABC1" and a
    /// link ending in ?session=xy9 becomes "XY9".
    /// </summary>
    private static string ParseSessionCode(string value)
    {
        var source = value.Trim();
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
            return System.Web.HttpUtility.ParseQueryString(uri.Query)["session"]?.Trim().ToUpperInvariant() ?? "";
        return source.Trim('/').ToUpperInvariant();
    }

    /// <summary>
    /// While publishing, the system must not sleep or turn off the display; Continuous alone clears
    /// those requirements. The state belongs to the calling thread, here the UI thread.
    /// </summary>
    private static void KeepAwake(bool enabled)
    {
        SetThreadExecutionState(enabled
            ? ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired
            : ExecutionState.Continuous);
    }

    private void SetStatus(string message, string? level)
    {
        // Every status is logged; the level picks the dot colour, and null or unknown levels get
        // the fallback.
        WriteDiagnostic("Status (" + (level ?? "idle") + "): " + message);
        _statusMessage = message;
        StatusText.Text = message;
        StatusDot.Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(level switch
        {
            "live" => "#22C55E",
            "error" => "#EF4444",
            "working" => "#F59E0B",
            _ => "#71717A"
        }));
        // Long text is cut for the tooltip, e.g. an 80-character message becomes its first 60
        // characters plus "..." for 63 in all.
        _trayIcon.Text = message.Length <= 63 ? message : message[..60] + "...";
    }

    /// <summary>
    /// Appends a timestamped line to camera.log under local app data; every failure is swallowed so
    /// logging cannot interrupt the UI or camera.
    /// </summary>
    private static void WriteDiagnostic(string message)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Praxis Camera");
            Directory.CreateDirectory(directory);
            File.AppendAllText(
                Path.Combine(directory, "camera.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Unless ExitApplication set the flag, closing is cancelled and the window hides so the
        // camera keeps running.
        if (_exitRequested)
            return;
        e.Cancel = true;
        Hide();
        _trayIcon.ShowBalloonTip(1500, "Praxis Camera", "Praxis Camera is still running in the tray.", ToolTipIcon.Info);
    }

    private void ShowFromTray()
    {
        Show();
        // Restores a minimized window before bringing it to the front.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApplication(bool installUpdate = true)
    {
        // A pending update installs on the way out when self-install is possible; a failure is
        // logged and exit continues.
        if (installUpdate && _pendingUpdate is not null && UpdateService.CanInstall() &&
            !UpdateService.Install(_pendingUpdate, null, out var failure))
        {
            WriteDiagnostic("Update " + _pendingUpdate.Version + " could not be installed: " + failure);
        }
        // Must be set before Close so OnClosing lets the window close.
        _exitRequested = true;
        KeepAwake(false);
        _steamAccountTimer.Stop();
        _updateTimer.Stop();
        _controlStop.Cancel();
        // Sent while the page still exists; _webReady is unchanged, so SendCommand still posts it.
        SendCommand(new { type = "stop-all" });
        // Hidden before disposal so the icon does not linger in the notification area.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Close();
        System.Windows.Application.Current.Shutdown();
    }
}
