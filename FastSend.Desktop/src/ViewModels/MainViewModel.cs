/*
 * Drives the WPF main window. It holds the values the pages bind to, runs the commands behind the
 * buttons, and links the view to the identity, database, discovery, server, client, pairing and
 * tray services passed into the constructor. InitializeAsync must run once after construction. It
 * loads saved settings into the bound properties, subscribes to the service events, starts the
 * receiver and discovery, and fills history, trusted devices and the pairing QR code. Service
 * event handlers go through OnUi, which runs them on the WPF dispatcher thread before they touch
 * bound state. Outgoing sends share one cancellation source and a volatile pause flag with the
 * pause and cancel commands. Incoming approval requests wait in a list and are shown one at a
 * time.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FastSend.Core.Data;
using FastSend.Core.Discovery;
using FastSend.Core.Models;
using FastSend.Core.Networking;
using FastSend.Core.Pairing;
using FastSend.Core.Security;
using FastSend.Core.Transfer;
using FastSend.Desktop.Services;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace FastSend.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Services handed in by the constructor. InitializeAsync subscribes to the discovery and
    /// server events, and the commands call into the client, database, pairing and tray services.
    /// </summary>
    private readonly DeviceIdentityService _identity;
    private readonly FastSendDatabase _db;
    private readonly UdpDiscoveryService _discovery;
    private readonly FastSendServer _server;
    private readonly FastSendClient _client;
    private readonly QrPairingService _qrService;
    private readonly TrayAndStartupService _tray;

    /// <summary>
    /// Cancellation source for the outgoing send in progress. SendQueuedFilesAsync disposes the
    /// previous one and creates a new one for each send, and CancelTransfer cancels it. It stays
    /// null until the first send starts.
    /// </summary>
    private CancellationTokenSource? _activeTransferCts;
    /// <summary>
    /// Read through the pause callback handed to the client during a send, so the client sees
    /// TogglePauseTransfer's change. Volatile keeps each read from using a stale cached value.
    /// </summary>
    private volatile bool _isTransferPaused;
    /// <summary>
    /// Incoming approval requests not yet answered, in arrival order. Entries leave the list when
    /// this class answers them, or when the Decision continuation in EnqueueApproval sees their
    /// task completed by something else.
    /// </summary>
    private readonly List<IncomingTransferApprovalRequest> _pendingApprovals = new();
    /// <summary>
    /// The request whose details are on screen, or null when the incoming panel is hidden. Accept,
    /// accept-and-trust and reject act only on this one.
    /// </summary>
    private IncomingTransferApprovalRequest? _currentApprovalRequest;
    /// <summary>
    /// Times the current incoming transfer so OnReceiveProgress can derive an average speed. It
    /// restarts whenever a progress event carries a new transfer id.
    /// </summary>
    private readonly Stopwatch _receiveClock = new();
    /// <summary>
    /// Id of the incoming transfer the clock belongs to. It is cleared on the completed, failed and
    /// cancelled states, so the next transfer restarts timing even if it reuses an id.
    /// </summary>
    private string? _receiveTransferId;

    // ── Navigation ─────────────────────────────────────────────
    [ObservableProperty] private int selectedNavIndex;

    // ── Identity / local state ─────────────────────────────────
    [ObservableProperty] private string deviceName = Environment.MachineName;
    /// <summary>
    /// Replaced by UpdateLocalIpSummary during InitializeAsync and again on refresh and
    /// diagnostics.
    /// </summary>
    [ObservableProperty] private string localIpSummary = "Detecting...";
    /// <summary>
    /// Set once in InitializeAsync from the identity fingerprint, grouped by
    /// FormatShortFingerprint.
    /// </summary>
    [ObservableProperty] private string fingerprintDisplay = string.Empty;
    /// <summary>
    /// Port the receiver is asked to bind. It is loaded from saved settings at start and changed
    /// only by SaveSettingsAsync after validation. The bound port can differ from it after a
    /// deferred change, which is why ReceiverStatusText reads the server's ActivePort instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiverStatusText))]
    private int listenPort = 53318;
    /// <summary>
    /// Set true only after StartAsync returns without throwing, and set false when the server stops
    /// or fails to start. Both receiver texts are re-raised whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiverStatusText))]
    [NotifyPropertyChangedFor(nameof(ReceiverToggleText))]
    private bool isServerRunning;
    [ObservableProperty] private string statusBarText = "Ready — Share Files. No Internet Needed.";

    /// <summary>
    /// Three-part assembly version, for example 1.2.3 from 1.2.3.0. The literal is used when the
    /// assembly carries no version.
    /// </summary>
    public string AppVersion { get; } =
        typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Reads the port the server reports as active rather than ListenPort. After SaveSettingsAsync
    /// defers a port change, the two differ until receiving restarts.
    /// </summary>
    public string ReceiverStatusText => IsServerRunning ? $"Receiving on port {_server.ActivePort}" : "Receiving paused";
    public string ReceiverToggleText => IsServerRunning ? "Pause receiving" : "Start receiving";

    // ── Send page ──────────────────────────────────────────────
    public ObservableCollection<DiscoveredDevice> NearbyDevices { get; } = new();
    /// <summary>
    /// Target for both file and text sends, and changing it re-evaluates both send commands.
    /// MergeDiscoveredDevices keeps this entry listed after it drops out of discovery, and picks
    /// the first device when this is null.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendQueuedFilesCommand), nameof(SendTextMessageCommand))]
    private DiscoveredDevice? selectedTargetDevice;

    /// <summary>
    /// Files queued for the next send. The constructor's CollectionChanged handler refreshes the
    /// summary properties and the send and clear commands on every change.
    /// </summary>
    public ObservableCollection<SendItemInput> PendingSendFiles { get; } = new();
    /// <summary>
    /// True while either a send or an incoming transfer is in progress. Together with IsSending, it
    /// blocks pausing the receiver or rebinding its port while a file is arriving.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendQueuedFilesCommand))]
    private bool isTransferActive;
    /// <summary>
    /// True only while SendQueuedFilesAsync runs. It blocks a second send and resuming from
    /// history, and it makes OnReceiveProgress ignore receiver events.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendQueuedFilesCommand))]
    private bool isSending;
    /// <summary>
    /// Percent from 0 to 100, rounded to one decimal. The send progress callback and
    /// OnReceiveProgress both write it.
    /// </summary>
    [ObservableProperty] private double activeTransferPercent;
    /// <summary>
    /// Mirrors the send pause flag for the button. It is reset to false when a send starts and
    /// ends, and on each receive progress event.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PauseButtonText))]
    [NotifyPropertyChangedFor(nameof(PauseButtonGlyph))]
    private bool isPausedState;

    public string PauseButtonText => IsPausedState ? "Resume" : "Pause";
    public string PauseButtonGlyph => IsPausedState ? "\uE768" : "\uE769";  // Play / Pause icons

    // ── Incoming request ───────────────────────────────────────
    [ObservableProperty] private bool hasIncomingRequest;
    /// <summary>
    /// True only when the sender sent a non-empty fingerprint that the database reports as trusted.
    /// </summary>
    [ObservableProperty] private bool incomingSenderTrusted;
    /// <summary>
    /// Opened by GenerateQrCodeAsync. It closes on a pairing in either direction or through
    /// CloseQrModal.
    /// </summary>
    [ObservableProperty] private bool isQrModalOpen;
    [ObservableProperty] private BitmapImage? qrCodeImage;
    /// <summary>
    /// True while ConnectManualIpAsync probes an address.
    /// </summary>
    [ObservableProperty] private bool isConnecting;
    /// <summary>
    /// Set by SendTextMessageAsync for the length of a send, so a second text can't start
    /// meanwhile.
    /// </summary>
    [ObservableProperty] private bool isSendingText;

    // ── Received text messages ─────────────────────────────────
    public ObservableCollection<ReceivedTextItem> ReceivedTexts { get; } = new();

    /// <summary>
    /// Example: two queued files of 1,500 and 2,500 bytes read "2 files • " followed by
    /// FormatBytes(4000). The constructor raises its change notification whenever the queue
    /// changes.
    /// </summary>
    public string QueueSummary => PendingSendFiles.Count == 0
        ? "No files queued"
        : $"{PendingSendFiles.Count} {(PendingSendFiles.Count == 1 ? "file" : "files")} • {SendItemInput.FormatBytes(PendingSendFiles.Sum(f => f.FileSize))}";

    public bool HasPendingFiles => PendingSendFiles.Count > 0;

    // ── Identity display (Settings page details box + Diagnostics) ──
    public string DeviceIdDisplay => _identity.DeviceId;
    /// <summary>
    /// Splits the whole fingerprint into blocks of four characters for the settings details box.
    /// The diagnostics report uses the same format.
    /// </summary>
    public string FullFingerprintDisplay => FormatFullFingerprint(_identity.Fingerprint);

    // ── History / Trusted Devices ──────────────────────────────
    public ObservableCollection<TransferRecord> TransferHistory { get; } = new();
    public ObservableCollection<DeviceRecord> TrustedDevices { get; } = new();
    /// <summary>
    /// Pasted pairing JSON. The pair command is enabled only while this holds non-whitespace text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairFromQrJsonCommand))]
    private string pairInputJson = string.Empty;
    [ObservableProperty]
    private string manualIp = string.Empty;
    /// <summary>
    /// Kept as text so anything can be typed. ConnectManualIpAsync parses it and checks its range
    /// before connecting.
    /// </summary>
    [ObservableProperty]
    private string manualPort = "53318";
    /// <summary>
    /// Raw text to send. It is trimmed only at send time, and each change re-evaluates the send
    /// command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendTextMessageCommand))]
    private string textToSend = string.Empty;

    // ── QR Pairing ─────────────────────────────────────────────
    [ObservableProperty] private string qrPayloadText = string.Empty;
    [ObservableProperty] private string qrExpiryText = string.Empty;

    // ── Incoming request details ───────────────────────────────
    [ObservableProperty] private string incomingSenderName = string.Empty;
    [ObservableProperty] private string incomingSenderInfo = string.Empty;
    [ObservableProperty] private string incomingFilesSummary = string.Empty;
    [ObservableProperty] private string incomingFilesPreview = string.Empty;
    [ObservableProperty] private string incomingQueueText = string.Empty;
    /// <summary>
    /// Transfer card fields. The send progress callback and OnReceiveProgress both write them, and
    /// the send path has priority because OnReceiveProgress returns early while IsSending is true.
    /// </summary>
    [ObservableProperty] private string activeTransferTitle = "No active transfer";
    [ObservableProperty] private string activeTransferFile = string.Empty;
    [ObservableProperty] private string activeTransferSpeedText = string.Empty;
    [ObservableProperty] private string activeTransferEtaText = string.Empty;
    [ObservableProperty] private string activeTransferStateText = "Idle";

    // ── History filter ─────────────────────────────────────────
    [ObservableProperty] private string historySearchQuery = string.Empty;

    // ── Diagnostics ────────────────────────────────────────────
    [ObservableProperty] private string diagnosticsReport =
        "Run the connection test to check your network, ports, and receiver status.";

    // ── Settings ───────────────────────────────────────────────
    [ObservableProperty] private string downloadDirectory = string.Empty;
    /// <summary>
    /// These settings fields are filled by InitializeAsync and written back only by
    /// SaveSettingsAsync. The theme is the exception, because ToggleThemeAsync also saves it.
    /// </summary>
    [ObservableProperty] private bool autoAcceptTrusted;
    [ObservableProperty] private bool discoveryEnabled = true;
    [ObservableProperty] private bool notificationsEnabled = true;
    [ObservableProperty] private bool minimizeToTray = true;
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private bool isDarkTheme;
    [ObservableProperty] private string themePreference = ThemeManager.System;

    /// <summary>
    /// Accepted theme values. InitializeAsync checks the saved theme against this list.
    /// </summary>
    public IReadOnlyList<string> ThemeOptions { get; } =
        new[] { ThemeManager.System, ThemeManager.Light, ThemeManager.Dark };
    /// <summary>
    /// Text box value for the port. It is parsed and validated only in SaveSettingsAsync, so a
    /// half-typed value can't reach ListenPort.
    /// </summary>
    [ObservableProperty] private string listenPortText = "53318";
    /// <summary>
    /// Message for the settings page. Each save empties it first, and whether it is still empty at
    /// the end decides if the status bar reports the save.
    /// </summary>
    [ObservableProperty] private string settingsError = string.Empty;

    /// <summary>
    /// Stores the services and hooks the queue's change event, but starts nothing. InitializeAsync
    /// does the loading, subscribing and starting.
    /// </summary>
    public MainViewModel(
        DeviceIdentityService identity,
        FastSendDatabase db,
        UdpDiscoveryService discovery,
        FastSendServer server,
        FastSendClient client,
        QrPairingService qrService,
        TrayAndStartupService tray)
    {
        _identity = identity;
        _db = db;
        _discovery = discovery;
        _server = server;
        _client = client;
        _qrService = qrService;
        _tray = tray;

        // QueueSummary, HasPendingFiles and the send and clear commands depend on the queue count.
        // Each add, remove or clear therefore raises their notifications here.
        PendingSendFiles.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(QueueSummary));
            OnPropertyChanged(nameof(HasPendingFiles));
            SendQueuedFilesCommand.NotifyCanExecuteChanged();
            ClearSendQueueCommand.NotifyCanExecuteChanged();
        };
    }

    /// <summary>
    /// Each change of the search text reloads history from the database and refilters it. The
    /// returned task is not awaited.
    /// </summary>
    partial void OnHistorySearchQueryChanged(string value) => _ = LoadHistoryAsync();

    /// <summary>
    /// Resolves the choice of System, Light or Dark to a dark flag and applies it. Any assignment
    /// of ThemePreference that changes its value passes through here, including the one in
    /// ToggleThemeAsync.
    /// </summary>
    partial void OnThemePreferenceChanged(string value)
    {
        IsDarkTheme = ThemeManager.ResolveIsDark(value);
        ThemeManager.Apply(IsDarkTheme);
    }

    /// <summary>
    /// Runs the action on the WPF dispatcher thread. It runs directly when already on that thread,
    /// and otherwise queues the action with BeginInvoke without waiting for it. When there is no
    /// application or dispatcher, the action is dropped.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Loads settings, starts the receiver and discovery, and wires up
    /// background event handlers. Call once after construction.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The short form groups the first 16 characters. Shorter fingerprints are shown unchanged.
        FingerprintDisplay = FormatShortFingerprint(_identity.Fingerprint);

        // Settings are loaded first because the port, name and discovery flag read here are used
        // by StartReceiverAsync, discovery and the QR code later in this method.
        var settings = await _db.GetSettingsAsync();
        DeviceName = settings.DeviceName;
        DownloadDirectory = settings.DownloadDirectory;
        AutoAcceptTrusted = settings.AutoAcceptTrusted;
        DiscoveryEnabled = settings.DiscoveryEnabled;
        NotificationsEnabled = settings.NotificationsEnabled;
        MinimizeToTray = settings.MinimizeToTray;
        StartWithWindows = settings.StartWithWindows;
        // Restore the port that was actually in use last time, so other devices
        // (and any pairing QR codes) still know where to find us.
        ListenPort = settings.ListenPort;
        ListenPortText = settings.ListenPort.ToString();

        // An unknown saved theme falls back to System, so ThemeManager only receives one of the
        // three listed values.
        ThemePreference = ThemeOptions.Contains(settings.Theme) ? settings.Theme : ThemeManager.System;
        // Repeats the work of the change hook because the generated setter skips
        // OnThemePreferenceChanged when the loaded value equals the current System default.
        IsDarkTheme = ThemeManager.ResolveIsDark(ThemePreference);
        ThemeManager.Apply(IsDarkTheme);

        // Keep following the OS when the user picked "System" and Windows flips its theme.
        SystemEvents.UserPreferenceChanged += (_, args) =>
        {
            // Only General-category changes are considered. The System check happens inside the
            // queued action, so it uses the preference as it stands when the action runs.
            if (args.Category != UserPreferenceCategory.General) return;
            OnUi(() =>
            {
                if (ThemePreference != ThemeManager.System) return;
                IsDarkTheme = ThemeManager.IsWindowsAppDarkMode();
                ThemeManager.Apply(IsDarkTheme);
            });
        };

        // Each handler below hops to the UI thread before editing bound properties or
        // ObservableCollections.
        _discovery.DevicesChanged += devices => OnUi(() => MergeDiscoveredDevices(devices));

        _server.TransferApprovalRequested += req => OnUi(() => EnqueueApproval(req));
        _server.TextReceived += args => OnUi(() => OnTextReceived(args));
        _server.TransferProgressChanged += args => OnUi(() => OnReceiveProgress(args));
        // When the server completes a pairing, the trusted list reloads, the QR modal closes, and
        // a notification names the new device.
        _server.DevicePaired += dev => OnUi(async () =>
        {
            await LoadTrustedDevicesAsync();
            IsQrModalOpen = false;
            StatusBarText = $"Paired with {dev.DeviceName}";
            Notify("Device paired", $"{dev.DeviceName} is now a trusted device.");
        });

        // The receiver starts before the QR code is generated. GenerateQrCodeInternalAsync reads
        // IsServerRunning to choose between the server's active port and ListenPort, so it must
        // see the result of this start.
        await StartReceiverAsync();
        // Discovery receives the saved name, port and enabled flag. It is started even when
        // discovery is disabled, with the flag passed along.
        _discovery.Start(DeviceName, ListenPort, DiscoveryEnabled);
        UpdateLocalIpSummary();

        await LoadHistoryAsync();
        await LoadTrustedDevicesAsync();
        await GenerateQrCodeInternalAsync();
    }

    /// <summary>
    /// Shows a tray balloon only when the notifications setting is on. Completion, failure, pairing
    /// and incoming-request alerts in this class all go through it.
    /// </summary>
    private void Notify(string title, string message)
    {
        if (NotificationsEnabled)
            _tray.ShowNotification(title, message, Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Updates the bound list in place from a discovery snapshot instead of replacing it, so
    /// existing items keep their identity and the selection stays valid. Ids compare
    /// case-insensitively. Example: the list holds A, B (selected) and C, and the snapshot holds A
    /// and D. C is removed, B stays because it is selected, A is updated, and D is appended.
    /// </summary>
    private void MergeDiscoveredDevices(IReadOnlyList<DiscoveredDevice> devices)
    {
        // Drop offline peers that aren't the active target
        var liveIds = devices.Select(d => d.DeviceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Walks backwards so RemoveAt doesn't shift items not yet visited.
        for (var i = NearbyDevices.Count - 1; i >= 0; i--)
        {
            var existing = NearbyDevices[i];
            if (!liveIds.Contains(existing.DeviceId) && existing != SelectedTargetDevice)
            {
                NearbyDevices.RemoveAt(i);
            }
        }

        foreach (var device in devices)
        {
            var existing = NearbyDevices.FirstOrDefault(x =>
                string.Equals(x.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                NearbyDevices.Add(device);
            }
            else
            {
                // Copies the snapshot's fields onto the existing object, so the selected instance
                // and any bindings to it stay the same object.
                existing.DeviceName = device.DeviceName;
                existing.Platform = device.Platform;
                existing.IpAddress = device.IpAddress;
                existing.Port = device.Port;
                existing.Fingerprint = device.Fingerprint;
                existing.IsTrusted = device.IsTrusted;
                existing.LastSeen = device.LastSeen;
            }
        }

        // Picks the first device when nothing is selected, so the send commands have a target
        // without a manual choice.
        if (SelectedTargetDevice is null && NearbyDevices.Count > 0)
            SelectedTargetDevice = NearbyDevices[0];
    }

    /// <summary>
    /// Queues a request from the server and shows it if nothing is on screen. The server side waits
    /// on the request's Decision task. ResolveCurrentApproval completes it here, and the
    /// continuation below cleans up if something else completes it first.
    /// </summary>
    private void EnqueueApproval(IncomingTransferApprovalRequest req)
    {
        _pendingApprovals.Add(req);
        // Make sure the entry is removed if the request is cancelled before we act on it.
        req.Decision.Task.ContinueWith(_ => OnUi(() =>
        {
            _pendingApprovals.Remove(req);
            if (_currentApprovalRequest == req)
            {
                _currentApprovalRequest = null;
                ShowNextApproval();
            }
            else
            {
                UpdateApprovalQueueText();
            }
        }), TaskScheduler.Default);

        // Only the first open request is shown. Later ones only raise the waiting count.
        if (_currentApprovalRequest is null)
            ShowNextApproval();
        else
            UpdateApprovalQueueText();

        var description = DescribeRequest(req.Request);
        Notify("Incoming FastSend request", $"{req.Request.SenderName}: {description}");
        // Asks the tray service to raise the window, if anything is subscribed to its callback.
        _tray.BringToFrontRequested?.Invoke();
    }

    /// <summary>
    /// Shows the oldest request whose decision is still open, skipping completed ones that haven't
    /// been removed yet, and fills the panel texts from it. With none left, the panel hides and the
    /// queue text empties.
    /// </summary>
    private void ShowNextApproval()
    {
        var next = _pendingApprovals.FirstOrDefault(r => !r.Decision.Task.IsCompleted);
        _currentApprovalRequest = next;
        HasIncomingRequest = next is not null;

        if (next is null)
        {
            IncomingQueueText = string.Empty;
            return;
        }

        var req = next.Request;
        IncomingSenderName = string.IsNullOrWhiteSpace(req.SenderName) ? "Unknown device" : req.SenderName;
        IncomingSenderInfo = $"{PlatformName(req.SenderPlatform)} • {next.SenderIp}";
        IncomingSenderTrusted = !string.IsNullOrEmpty(req.SenderFingerprint) &&
                                _db.IsFingerprintTrusted(req.SenderFingerprint);
        IncomingFilesSummary = DescribeRequest(req);
        // Text requests preview up to 160 characters. File requests list the first five paths with
        // sizes, followed by a count of the rest. Seven files therefore show five lines and "…and
        // 2 more".
        IncomingFilesPreview = req.TransferType == "text"
            ? Truncate(req.TextPayload ?? string.Empty, 160)
            : string.Join(Environment.NewLine,
                req.Files.Take(5).Select(f => $"•  {f.RelativePath}  ({SendItemInput.FormatBytes(f.FileSize)})"))
              + (req.Files.Count > 5 ? $"{Environment.NewLine}…and {req.Files.Count - 5} more" : string.Empty);

        UpdateApprovalQueueText();
    }

    private void UpdateApprovalQueueText()
    {
        // Counts open requests other than the one on screen. Completed requests still awaiting
        // cleanup are left out.
        var remaining = _pendingApprovals.Count(r => !r.Decision.Task.IsCompleted && r != _currentApprovalRequest);
        IncomingQueueText = remaining > 0 ? $"{remaining} more request(s) waiting" : string.Empty;
    }

    /// <summary>
    /// One-line summary used for both the tray notification and the panel. For example, a
    /// 12-character text reads "Text message (12 characters)", and files show the count and the
    /// request's total bytes.
    /// </summary>
    private static string DescribeRequest(TransferPrepareRequest r)
    {
        return r.TransferType == "text"
            ? $"Text message ({r.TextPayload?.Length ?? 0} characters)"
            : $"{r.Files.Count} {(r.Files.Count == 1 ? "file" : "files")} • {SendItemInput.FormatBytes(r.TotalBytes)}";
    }

    /// <summary>
    /// Answers the request on screen with the accept flag and CollisionPolicy.Skip, then shows the
    /// next one. The current field is cleared before the task completes, so the Decision
    /// continuation sees a different current request and doesn't run ShowNextApproval a second
    /// time.
    /// </summary>
    private void ResolveCurrentApproval(bool accept)
    {
        var req = _currentApprovalRequest;
        _currentApprovalRequest = null;
        if (req is not null)
        {
            _pendingApprovals.Remove(req);
            // TrySetResult returns false instead of throwing when the request was already
            // completed elsewhere.
            req.Decision.TrySetResult((accept, CollisionPolicy.Skip));
            StatusBarText = accept
                ? $"Accepted request from {req.Request.SenderName}"
                : $"Declined request from {req.Request.SenderName}";
        }
        ShowNextApproval();
    }

    [RelayCommand]
    private void AcceptIncoming() => ResolveCurrentApproval(true);

    [RelayCommand]
    private async Task AcceptAndTrustIncomingAsync()
    {
        // Records which request was on screen before the awaits, because the Decision continuation
        // may replace the current request while the database is written.
        var shown = _currentApprovalRequest;
        if (_currentApprovalRequest is not null)
        {
            var senderId = _currentApprovalRequest.Request.SenderDeviceId;
            var senderName = _currentApprovalRequest.Request.SenderName;
            var senderPlatform = _currentApprovalRequest.Request.SenderPlatform;
            var senderFp = _currentApprovalRequest.Request.SenderFingerprint;
            // One Unix-millisecond timestamp fills the paired, last-seen and last-connected times
            // alike.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The sender is saved as trusted, with its fingerprint lowercased, before the request
            // is accepted, and the trusted list reloads so it appears right away.
            await _db.UpsertDeviceAsync(new DeviceRecord
            {
                Id = senderId, DeviceName = senderName, Platform = senderPlatform,
                Fingerprint = senderFp.ToLowerInvariant(), IsTrusted = true,
                PairedAt = now, LastSeenAt = now, LastConnectedAt = now,
            });
            await LoadTrustedDevicesAsync();
        }
        // Resolves only the request the person saw; if it was cancelled during the save, the
        // request now shown waits for its own answer.
        if (_currentApprovalRequest == shown) ResolveCurrentApproval(true);
    }

    [RelayCommand]
    private void RejectIncoming() => ResolveCurrentApproval(false);

    /// <summary>
    /// Adds the newest text at the top of the list and notifies. ValidateUrl decides whether the
    /// item offers the open-link action and supplies the domain shown in that confirmation. The
    /// timestamp uses the local general short date and time pattern "g".
    /// </summary>
    private void OnTextReceived(IncomingTextReceivedEventArgs args)
    {
        var (isUrl, domain, _) = PathSanitizer.ValidateUrl(args.Text);
        ReceivedTexts.Insert(0, new ReceivedTextItem
        {
            SenderName = args.SenderName,
            SenderPlatform = args.SenderPlatform,
            Text = args.Text,
            IsValidUrl = isUrl,
            UrlDomain = domain,
            Timestamp = args.ReceivedAt.LocalDateTime.ToString("g"),
        });
        SelectedNavIndex = 6; // jump to Received texts
        StatusBarText = "Received " + (isUrl ? "a link" : "text")
                        + " from " + args.SenderName;
        Notify(isUrl ? "Link received" : "Text received", $"From {args.SenderName}");
        // Re-run history load to show the new entry.
        _ = LoadHistoryAsync();
    }


    /// <summary>
    /// Renders receiver progress events on the transfer card and reports terminal states on the
    /// status bar and in history.
    /// </summary>
    private void OnReceiveProgress(IncomingTransferProgressEventArgs args)
    {
        // The send path owns the transfer UI while we're the sender; only render
        // progress here for transfers that are arriving from another device.
        if (IsSending) return;

        // A new transfer id restarts the speed clock. Further events for the same id keep timing
        // from its first event.
        if (_receiveTransferId != args.TransferId)
        {
            _receiveTransferId = args.TransferId;
            _receiveClock.Restart();
        }

        // Only the transferring, paused and verifying states count as active. Any other state
        // clears the flag, which lets the receiver be paused and its port changed again.
        IsTransferActive = args.State is
            TransferState.Transferring or TransferState.Paused or TransferState.Verifying;
        // Resets the pause button state that is shared with the send path.
        IsPausedState = false;
        ActiveTransferTitle = $"Receiving from {args.PeerName}";
        ActiveTransferFile = args.CurrentFileName
                             ?? (args.State == TransferState.Verifying ? "Verifying integrity…" : string.Empty);
        ActiveTransferStateText = FriendlyState(args.State);
        // Example: 512 of 2,048 bytes gives 25. A total of zero bytes shows 100 instead of
        // dividing by zero.
        ActiveTransferPercent = args.TotalBytes > 0
            ? Math.Round(args.TransferredBytes * 100.0 / args.TotalBytes, 1)
            : 100;

        // Average speed since this transfer's first event. It stays hidden for the first half
        // second so a tiny elapsed time can't produce a huge figure. Example: 10,000,000 bytes
        // after 4 seconds shows FormatBytes(2,500,000)/s. Receives show no ETA.
        var elapsed = _receiveClock.Elapsed.TotalSeconds;
        ActiveTransferSpeedText = elapsed > 0.5 && args.TransferredBytes > 0
            ? $"{SendItemInput.FormatBytes((long)(args.TransferredBytes / elapsed))}/s"
            : string.Empty;
        ActiveTransferEtaText = string.Empty;

        // Each terminal state clears the transfer id so the next transfer restarts the clock, and
        // reloads history to show the finished record. Only completion and failure send a
        // notification.
        switch (args.State)
        {
            case TransferState.Completed:
                StatusBarText = $"Received files from {args.PeerName} — verified with SHA-256";
                Notify("Transfer complete", $"Received files from {args.PeerName}");
                _receiveTransferId = null;
                _ = LoadHistoryAsync();
                break;
            case TransferState.Failed:
                StatusBarText = $"Receive from {args.PeerName} failed: {args.ErrorMessage}";
                Notify("Transfer failed", StatusBarText);
                _receiveTransferId = null;
                _ = LoadHistoryAsync();
                break;
            case TransferState.Cancelled:
                StatusBarText = $"{args.PeerName} cancelled the transfer";
                _receiveTransferId = null;
                _ = LoadHistoryAsync();
                break;
        }
    }

    /// <summary>
    /// Flips between explicit Light and Dark, which leaves System mode. The change hook updates
    /// IsDarkTheme before the message reads it. Only the theme is re-saved; other unsaved settings
    /// fields are left as stored.
    /// </summary>
    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        ThemePreference = IsDarkTheme ? ThemeManager.Light : ThemeManager.Dark;
        var settings = await _db.GetSettingsAsync();
        settings.Theme = ThemePreference;
        await _db.SaveSettingsAsync(settings);
        StatusBarText = IsDarkTheme ? "Switched to dark mode" : "Switched to light mode";
    }

    private void UpdateLocalIpSummary()
    {
        var ips = UdpDiscoveryService.GetLocalIpAddresses();
        LocalIpSummary = ips.Count > 0 ? string.Join(", ", ips) : "Not connected to a network";
    }

    /// <summary>
    /// (Re)starts the TLS receiver on <see cref="ListenPort"/>. Failures such as the
    /// port already being in use are reported in the status bar.
    /// </summary>
    public async Task StartReceiverAsync()
    {
        // IsServerRunning is set only after StartAsync returns, so a failed bind leaves it false
        // and the toggle offers Start. An IOException, or an exception wrapping a SocketException,
        // is reported as a busy port; anything else shows its own message.
        try
        {
            await _server.StartAsync(ListenPort);
            IsServerRunning = true;
            StatusBarText = $"Ready to receive on port {ListenPort} (TLS)";
        }
        catch (Exception ex)
        {
            IsServerRunning = false;
            StatusBarText = ex is IOException || ex.InnerException is SocketException
                ? $"Port {ListenPort} is already in use. Choose another port in Settings."
                : $"Receiver failed to start: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ToggleServerAsync()
    {
        // The stop path refuses while an incoming transfer is active. The start path also re-syncs
        // discovery and the QR code with the saved settings.
        if (IsServerRunning)
        {
            // Pausing mid-transfer would cut the stream, so only allow it between transfers.
            if (IsTransferActive && !IsSending)
            {
                StatusBarText = "Can't pause receiving while a file is being received.";
                return;
            }
            await _server.StopAsync();
            IsServerRunning = false;
            StatusBarText = "Receiving paused — other devices can't send to you";
        }
        else
        {
            await StartReceiverAsync();
            // A port saved while a file was being received applies now, so discovery (with the
            // saved settings) and the pairing code follow it.
            var saved = await _db.GetSettingsAsync();
            // Discovery gets the saved port. The QR code below uses the server's active port when
            // the start succeeded, and ListenPort otherwise.
            _discovery.UpdateConfiguration(saved.DeviceName, saved.ListenPort, saved.DiscoveryEnabled);
            await GenerateQrCodeInternalAsync();
        }
    }

    /// <summary>
    /// The count message reads NearbyDevices after the refresh. Updates arrive through
    /// DevicesChanged on the dispatcher, so the count shows whatever has been merged by then.
    /// </summary>
    [RelayCommand]
    private async Task RefreshDiscoveryAsync()
    {
        UpdateLocalIpSummary();
        StatusBarText = "Searching for nearby devices…";
        await _discovery.RefreshNowAsync();
        StatusBarText = NearbyDevices.Count == 0
            ? "No devices found yet — make sure FastSend is open on the other device"
            : $"{NearbyDevices.Count} device(s) nearby";
    }

    [RelayCommand]
    private void AddFiles()
    {
        // Chosen files are queued under their bare file names, and the view switches to page 1.
        var dialog = new OpenFileDialog
        {
            Title = "Select files to send",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;

        AddPathsToSendQueue(dialog.FileNames);
        SelectedNavIndex = 1;
    }

    [RelayCommand]
    private void AddFolder()
    {
        // Several folders can be picked. Each keeps its own name as the root of its files'
        // relative paths.
        var dialog = new OpenFolderDialog
        {
            Title = "Select a folder to send",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;

        AddPathsToSendQueue(dialog.FolderNames);
        SelectedNavIndex = 1;
    }

    /// <summary>
    /// Adds files and folders to the send queue (called by the buttons and by drag & drop).
    /// Folders are traversed recursively; paths already in the queue are skipped.
    /// </summary>
    public void AddPathsToSendQueue(IEnumerable<string> paths)
    {
        // Full paths already queued, compared case-insensitively. Adding to the same set also
        // catches duplicates within this one call.
        var existing = PendingSendFiles.Select(f => f.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        var skipped = 0;
        string? readError = null;

        // Local helper shared by the file and folder cases. A duplicate, or a file whose size
        // can't be read, counts as skipped and the loop carries on.
        void AddFile(string fullPath, string relative)
        {
            if (!existing.Add(fullPath)) { skipped++; return; }

            long size;
            try { size = new FileInfo(fullPath).Length; }
            catch { skipped++; return; }

            PendingSendFiles.Add(new SendItemInput
            {
                FullPath = fullPath,
                RelativePath = relative,
                FileSize = size,
            });
            added++;
        }

        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    AddFile(path, Path.GetFileName(path));
                }
                else if (Directory.Exists(path))
                {
                    // Relative paths start with the chosen folder's name and use forward slashes.
                    // For example, picking C:\Photos containing Trip\a.jpg queues
                    // Photos/Trip/a.jpg.
                    var folderName = new DirectoryInfo(path).Name;
                    // Walks every subfolder, passes over folders it can't open, and leaves out
                    // files with the System attribute.
                    var opts = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System,
                    };
                    foreach (var file in Directory.EnumerateFiles(path, "*", opts))
                    {
                        var rel = Path.GetRelativePath(path, file).Replace('\\', '/');
                        AddFile(file, $"{folderName}/{rel}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure on one path doesn't stop the others, and only the most recent message
                // is kept.
                readError = $"Couldn't read {path}: {ex.Message}";
            }
        }

        // The last per-path error, if any, follows the summary.
        StatusBarText = skipped > 0
            ? $"Added {added} file(s); skipped {skipped} already queued or unreadable"
            : $"Added {added} file(s) — {QueueSummary}";
        if (readError is not null) StatusBarText += $" — {readError}";
    }

    [RelayCommand]
    private void RemoveQueuedFile(SendItemInput item)
    {
        // Null is ignored, and removing an item that isn't queued changes nothing.
        if (item is not null) PendingSendFiles.Remove(item);
    }

    /// <summary>
    /// Disabled while a send runs. The constructor's queue handler re-evaluates it on each queue
    /// change.
    /// </summary>
    private bool CanClearSendQueue() => PendingSendFiles.Count > 0 && !IsSending;

    [RelayCommand(CanExecute = nameof(CanClearSendQueue))]
    private void ClearSendQueue() => PendingSendFiles.Clear();

    private bool CanSendQueuedFiles() => !IsSending && PendingSendFiles.Count > 0;

    [RelayCommand(CanExecute = nameof(CanSendQueuedFiles))]
    private async Task SendQueuedFilesAsync()
    {
        // Fall back to the first discovered device so a missed ComboBox binding can't leave us stuck.
        if (SelectedTargetDevice is null && NearbyDevices.Count > 0)
            SelectedTargetDevice = NearbyDevices[0];

        // If there is still no target after the fallback, nothing was discovered or connected, and
        // the dialog explains the alternatives.
        if (SelectedTargetDevice is null)
        {
            StatusBarText = "Choose a device to send to.";
            MessageBox.Show(
                "No device selected.\n\nOpen FastSend on the other device and make sure both are on the same Wi-Fi or hotspot, or connect with an IP address on the Nearby Devices page.",
                "FastSend", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Kept for direct calls such as ResumeHistoryTransferAsync, which bypass CanExecute.
        if (PendingSendFiles.Count == 0)
        {
            StatusBarText = "Add at least one file or folder.";
            return;
        }

        // Snapshots the target and the queue, so later changes to the selection or queue don't
        // affect this send. After success only these items are removed, so files queued during the
        // send stay queued.
        var target = SelectedTargetDevice;
        var items = PendingSendFiles.ToList();

        // Each send gets a fresh cancellation source after the previous one is disposed. The pause
        // flag is reset so a leftover pause can't hold the new send.
        _activeTransferCts?.Dispose();
        _activeTransferCts = new CancellationTokenSource();
        _isTransferPaused = false;
        IsPausedState = false;
        IsSending = true;
        IsTransferActive = true;
        ActiveTransferTitle = $"Sending to {target.DeviceName}";
        ActiveTransferFile = "Preparing files…";
        ActiveTransferPercent = 0;
        ActiveTransferSpeedText = string.Empty;
        ActiveTransferEtaText = string.Empty;
        ActiveTransferStateText = "Preparing";

        // Progress<T> captures the synchronization context when it is created on the UI thread, so
        // these reports update bound properties there. Example: 3 MB of 12 MB gives 25; a zero
        // total shows 0.
        var progress = new Progress<TransferProgressReport>(r =>
        {
            ActiveTransferStateText = r.State == TransferState.WaitingForApproval
                ? $"Waiting for {target.DeviceName} to accept…"
                : FriendlyState(r.State);
            if (!string.IsNullOrEmpty(r.CurrentFileName))
                ActiveTransferFile = r.CurrentFileName;
            ActiveTransferPercent = r.TotalBytes > 0
                ? Math.Round(r.TransferredBytes * 100.0 / r.TotalBytes, 1)
                : 0;
            ActiveTransferSpeedText = r.BytesPerSecond > 0
                ? $"{SendItemInput.FormatBytes((long)r.BytesPerSecond)}/s"
                : string.Empty;
            // The ETA shows only in the transferring state, so waiting, verifying and paused
            // states clear it.
            ActiveTransferEtaText = r.EstimatedRemaining is { } eta && r.State == TransferState.Transferring
                ? $"{FormatEta(eta)} left"
                : string.Empty;
        });

        try
        {
            // The pause state goes in as a callback that reads the volatile flag, so each check by
            // the client sees the latest toggle. The token carries CancelTransfer's request.
            await _client.SendFilesAsync(
                target,
                DeviceName,
                items,
                progress,
                () => _isTransferPaused,
                _activeTransferCts.Token);

            StatusBarText = $"Sent {items.Count} file(s) to {target.DeviceName} — verified";
            foreach (var item in items) PendingSendFiles.Remove(item);
            Notify("Transfer complete", StatusBarText);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported without a dialog. Because TaskCanceledException derives
            // from OperationCanceledException, it also lands here rather than in the general
            // handler.
            StatusBarText = "Transfer cancelled";
        }
        catch (Exception ex)
        {
            var friendly = FriendlyError(ex);
            StatusBarText = $"Transfer failed: {friendly}";
            MessageBox.Show(friendly, "Transfer failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs after success, cancellation and failure alike. It re-enables sending and
            // reloads history so the attempt appears there.
            IsSending = false;
            IsTransferActive = false;
            IsPausedState = false;
            await LoadHistoryAsync();
        }
    }

    [RelayCommand]
    private void TogglePauseTransfer()
    {
        // Only flips the flag the client reads and the button state; the send itself is not
        // touched here.
        _isTransferPaused = !_isTransferPaused;
        IsPausedState = _isTransferPaused;
        ActiveTransferStateText = _isTransferPaused ? "Paused" : "Sending";
    }

    /// <summary>
    /// Does nothing before the first send, and it doesn't affect incoming transfers.
    /// </summary>
    [RelayCommand]
    private void CancelTransfer() => _activeTransferCts?.Cancel();

    /// <summary>
    /// Also disabled while a text is being sent. IsSendingText has no automatic command
    /// notification, so SendTextMessageAsync raises it by hand.
    /// </summary>
    private bool CanSendText() =>
        SelectedTargetDevice is not null && !string.IsNullOrWhiteSpace(TextToSend) && !IsSendingText;

    [RelayCommand(CanExecute = nameof(CanSendText))]
    private async Task SendTextMessageAsync()
    {
        // Rechecked because a direct call bypasses CanExecute.
        if (SelectedTargetDevice is null || string.IsNullOrWhiteSpace(TextToSend)) return;

        var target = SelectedTargetDevice;
        IsSendingText = true;
        SendTextMessageCommand.NotifyCanExecuteChanged();
        StatusBarText = $"Sending to {target.DeviceName}… (waiting for them to accept)";

        try
        {
            // Sends the trimmed text with no cancellation token, so this waits until the client
            // call finishes, including the other side's accept step announced on the status bar.
            await _client.SendTextAsync(target, DeviceName, TextToSend.Trim(), default);
            // The text box is cleared only on success, so a failed message can be retried as
            // typed.
            TextToSend = string.Empty;
            StatusBarText = $"Text sent to {target.DeviceName}";
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            StatusBarText = $"Couldn't send text: {FriendlyError(ex)}";
        }
        finally
        {
            IsSendingText = false;
            SendTextMessageCommand.NotifyCanExecuteChanged();
        }
    }

    // ── Received texts actions ─────────────────────────────────
    [RelayCommand]
    private void CopyReceivedText(ReceivedTextItem? item)
    {
        if (item is null) return;
        try
        {
            // Clipboard.SetText can throw when the clipboard is busy; the error goes to the status
            // bar instead.
            Clipboard.SetText(item.Text);
            StatusBarText = "Copied to clipboard";
        }
        catch (Exception ex)
        {
            StatusBarText = $"Clipboard unavailable: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ClearReceivedTexts() => ReceivedTexts.Clear();

    [RelayCommand]
    private async Task GenerateQrCodeAsync()
    {
        // Builds a fresh code before the modal opens, so it doesn't show one that has already
        // expired.
        await GenerateQrCodeInternalAsync();
        IsQrModalOpen = true;
    }

    [RelayCommand]
    private async Task RefreshHomeQrAsync()
    {
        await GenerateQrCodeInternalAsync();
        StatusBarText = "New pairing code generated (valid for 5 minutes)";
    }

    /// <summary>
    /// Creates a fresh short-lived pairing code and renders it as a QR image.
    /// </summary>
    private async Task GenerateQrCodeInternalAsync()
    {
        // Uses the first local address, or loopback when there is none. It uses the server's
        // active port while receiving and ListenPort otherwise. On failure, the previous image and
        // text stay as they were and the status bar explains why.
        try
        {
            var host = UdpDiscoveryService.GetLocalIpAddresses().FirstOrDefault() ?? "127.0.0.1";
            var (payload, json, pngData) = await _qrService.GenerateQrPairingAsync(host, IsServerRunning ? _server.ActivePort : ListenPort, DeviceName);
            QrPayloadText = json;
            // The expiry is in Unix milliseconds in the payload and is shown as local short time.
            QrExpiryText = $"Expires at {DateTimeOffset.FromUnixTimeMilliseconds(payload.ExpiresAt).LocalDateTime:t}";

            // OnLoad caching decodes the PNG fully before the stream is disposed, and Freeze lets
            // the image be used from any thread.
            var img = new BitmapImage();
            using (var ms = new MemoryStream(pngData))
            {
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                img.Freeze();
            }
            QrCodeImage = img;
        }
        catch (Exception ex)
        {
            StatusBarText = $"Couldn't create pairing code: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CloseQrModal() => IsQrModalOpen = false;

    [RelayCommand]
    private void CopyPairingCode()
    {
        // There is nothing to copy until a code has been generated.
        if (string.IsNullOrEmpty(QrPayloadText)) return;
        try
        {
            Clipboard.SetText(QrPayloadText);
            StatusBarText = "Pairing code copied — paste it into FastSend on the other device";
        }
        catch (Exception ex)
        {
            StatusBarText = $"Clipboard unavailable: {ex.Message}";
        }
    }

    private bool CanPairFromQrJson() => !string.IsNullOrWhiteSpace(PairInputJson);

    [RelayCommand(CanExecute = nameof(CanPairFromQrJson))]
    private async Task PairFromQrJsonAsync()
    {
        // The code is validated locally before any network call. Its error goes through
        // FriendlyError, so an ERR_ code reads as plain text.
        var (success, payload, errorMessage) = QrPairingService.ParseAndValidateQr(PairInputJson.Trim());
        if (!success || payload is null)
        {
            MessageBox.Show(FriendlyError(new InvalidOperationException(errorMessage)),
                "Invalid pairing code", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The input is cleared only after pairing succeeds, so a failed attempt keeps the
            // pasted code for another try.
            var dev = await _client.PairWithQrPayloadAsync(payload, DeviceName);
            PairInputJson = string.Empty;
            IsQrModalOpen = false;
            await LoadTrustedDevicesAsync();
            StatusBarText = $"Paired with {dev.DeviceName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(FriendlyError(ex), "Pairing failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ConnectManualIpAsync()
    {
        // Any text that IPAddress.TryParse accepts passes the address check. The port must be 1 to
        // 65535.
        var ip = ManualIp.Trim();
        // Validate the address and port up front before probing the device.
        if (!IPAddress.TryParse(ip, out _))
        {
            StatusBarText = "Enter a valid IPv4 address, e.g. 192.168.1.42";
            return;
        }
        if (!int.TryParse(ManualPort, out var port) || port is < 1 or > 65535)
        {
            StatusBarText = "Enter a port between 1 and 65535 (FastSend uses 53318 by default)";
            return;
        }

        IsConnecting = true;
        StatusBarText = $"Connecting to {ip}:{port}…";
        try
        {
            // Asks the device at this address for its id, name, platform and port, along with its
            // fingerprint.
            var (info, fingerprint) = await _client.ProbeDeviceAsync(ip, port);

            // Reuses an entry with the same id, compared case-insensitively, so a device also
            // found by discovery isn't listed twice.
            var existing = NearbyDevices.FirstOrDefault(d =>
                string.Equals(d.DeviceId, info.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new DiscoveredDevice { DeviceId = info.DeviceId };
                NearbyDevices.Add(existing);
            }

            existing.DeviceName = info.DeviceName;
            existing.Platform = info.Platform;
            existing.IpAddress = ip;
            // Keeps the port the device reports, and falls back to the typed port when the report
            // is zero or less.
            existing.Port = info.Port > 0 ? info.Port : port;
            existing.Fingerprint = fingerprint;
            // Trust is looked up by the probed fingerprint, not by the id.
            existing.IsTrusted = _db.IsFingerprintTrusted(fingerprint);
            existing.IsOnline = true;
            existing.LastSeen = DateTimeOffset.UtcNow;

            SelectedTargetDevice = existing;
            StatusBarText = $"Connected to {existing.DeviceName} ({ip}:{port})";
        }
        catch (Exception ex)
        {
            StatusBarText = $"Couldn't reach {ip}:{port}";
            MessageBox.Show(
                $"Couldn't connect to {ip}:{port}.\n\n{FriendlyError(ex)}\n\nCheck that FastSend is open on that device, receiving is turned on, and both devices are on the same network.",
                "Connection failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsConnecting = false;
        }
    }

    [RelayCommand]
    private async Task ResumeHistoryTransferAsync(TransferRecord? record)
    {
        // Rebuilds the queue from the record's files that still exist, targets the recorded
        // receiver, and reuses the ordinary send path.
        if (record is null || !record.CanResume) return;
        if (IsSending)
        {
            StatusBarText = "Wait for the current transfer to finish first.";
            return;
        }

        var files = await _db.GetTransferFilesAsync(record.Id);
        // Files with no stored path, or deleted since, are dropped without notice. The size of
        // each remaining file is read again from disk.
        var items = files.Where(f => !string.IsNullOrEmpty(f.LocalPath) && File.Exists(f.LocalPath))
            .Select(f => new SendItemInput
            {
                FullPath = f.LocalPath,
                RelativePath = f.RelativePath,
                MimeType = f.MimeType,
                FileSize = new FileInfo(f.LocalPath).Length,
            })
            .ToList();

        if (items.Count == 0)
        {
            MessageBox.Show("The original files are no longer on this PC, so this transfer can't be retried.",
                "FastSend", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Point the send queue at the same device and reuse the normal send path.
        var target = NearbyDevices.FirstOrDefault(d =>
            string.Equals(d.DeviceId, record.ReceiverDeviceId, StringComparison.OrdinalIgnoreCase));
        // A peer no longer listed is rebuilt from the record, with port 53318 when none was saved,
        // and added so it can be selected.
        if (target is null)
        {
            target = new DiscoveredDevice
            {
                DeviceId = record.ReceiverDeviceId,
                DeviceName = record.PeerName,
                Platform = "unknown",
                IpAddress = record.PeerIp,
                Port = record.PeerPort > 0 ? record.PeerPort : 53318,
                Fingerprint = record.PeerFingerprint,
                IsTrusted = _db.IsFingerprintTrusted(record.PeerFingerprint),
            };
            NearbyDevices.Add(target);
        }
        SelectedTargetDevice = target;

        // Clears the existing queue, so files queued by hand before the resume are discarded.
        PendingSendFiles.Clear();
        foreach (var item in items) PendingSendFiles.Add(item);
        SelectedNavIndex = 1;

        await SendQueuedFilesAsync();
    }

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        // Reads the latest 200 records and keeps those whose peer name, status, direction or type
        // label contains the query, ignoring case. An empty query keeps all of them.
        var all = await _db.GetTransferHistoryAsync(200);
        var query = HistorySearchQuery.Trim();

        // Cleared only after the read completes. Each load rebuilds the whole list, so when loads
        // overlap the last one to finish decides what is shown.
        TransferHistory.Clear();
        foreach (var item in all)
        {
            if (query.Length == 0 ||
                item.PeerName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.StatusLabel.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.DirectionLabel.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.TypeLabel.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                TransferHistory.Add(item);
            }
        }
    }

    [RelayCommand]
    private async Task ClearHistoryAsync()
    {
        // Asks first. Only history rows go through the database call; files on disk are not
        // touched here.
        var confirm = MessageBox.Show(
            "Clear finished transfers from history?\n\nReceived files stay in your download folder.",
            "Clear history", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        await _db.ClearTransferHistoryAsync();
        await LoadHistoryAsync();
        StatusBarText = "History cleared — your files were not deleted";
    }

    [RelayCommand]
    private void OpenDownloadFolder()
    {
        try
        {
            // Creates the folder first so Explorer has a path to open. The path is quoted so
            // spaces survive.
            Directory.CreateDirectory(DownloadDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{DownloadDirectory}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusBarText = $"Couldn't open the download folder: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task LoadTrustedDevicesAsync()
    {
        // Replaces the whole list from the database. This runs after pairing, trusting and
        // revoking.
        var devices = await _db.GetTrustedDevicesAsync();
        TrustedDevices.Clear();
        foreach (var d in devices) TrustedDevices.Add(d);
    }

    [RelayCommand]
    private async Task RevokeDeviceTrustAsync(DeviceRecord? device)
    {
        if (device is null) return;

        var confirm = MessageBox.Show(
            $"Remove {device.DeviceName} from trusted devices?\n\nIt will need your approval (or re-pairing) before it can send to you again.",
            "Remove trusted device", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // Revokes by fingerprint, then clears the trusted flag on nearby entries with the same
        // fingerprint, so the send page updates before discovery reports again.
        await _db.RevokeTrustAsync(device.Fingerprint);
        await LoadTrustedDevicesAsync();
        foreach (var nearby in NearbyDevices.Where(d =>
                     string.Equals(d.Fingerprint, device.Fingerprint, StringComparison.OrdinalIgnoreCase)))
        {
            nearby.IsTrusted = false;
        }
        StatusBarText = $"{device.DeviceName} is no longer trusted";
    }

    [RelayCommand]
    private void BrowseDownloadFolder()
    {
        // Starts in the current folder only if it exists. The choice stays in the bound property
        // until SaveSettingsAsync writes it.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where received files are saved",
            InitialDirectory = Directory.Exists(DownloadDirectory) ? DownloadDirectory : null,
        };
        if (dialog.ShowDialog() == true)
            DownloadDirectory = dialog.FolderName;
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Checks run in order and stop at the first error: port text, discovery port, download
        // folder, then folder creation. Example: 80 fails the range, 53317 fails as reserved, and
        // 50000 passes.
        SettingsError = string.Empty;

        if (!int.TryParse(ListenPortText, out var parsedPort) || parsedPort < 1024 || parsedPort > 65535)
        {
            SettingsError = "Port must be a number between 1024 and 65535.";
            return;
        }
        // The discovery service owns the discovery port.
        if (parsedPort == 53317)
        {
            SettingsError = $"Port {parsedPort} is reserved for device discovery. Choose another port.";
            return;
        }
        if (string.IsNullOrWhiteSpace(DownloadDirectory))
        {
            SettingsError = "Choose a download folder.";
            return;
        }

        try { Directory.CreateDirectory(DownloadDirectory); }
        catch (Exception ex)
        {
            SettingsError = $"Can't use that download folder: {ex.Message}";
            return;
        }

        // A blank name falls back to the machine name, and any other name is trimmed.
        DeviceName = string.IsNullOrWhiteSpace(DeviceName) ? Environment.MachineName : DeviceName.Trim();

        // The server socket is bound to the port at start, so changing it needs a
        // fresh TcpListener. Defer that while a transfer is in flight so we don't
        // drop the active connection out from under it.
        var portChanged = parsedPort != ListenPort;
        // ListenPort takes the new value even when the rebind is deferred below. The server keeps
        // its old ActivePort until it restarts.
        ListenPort = parsedPort;

        // Reloads the stored settings and overwrites each field this page edits, so stored fields
        // the page doesn't show keep their values.
        var settings = await _db.GetSettingsAsync();
        settings.DeviceName = DeviceName;
        settings.DownloadDirectory = DownloadDirectory;
        settings.Theme = ThemePreference;
        settings.AutoAcceptTrusted = AutoAcceptTrusted;
        settings.DiscoveryEnabled = DiscoveryEnabled;
        settings.NotificationsEnabled = NotificationsEnabled;
        settings.MinimizeToTray = MinimizeToTray;
        settings.StartWithWindows = StartWithWindows;
        settings.ListenPort = ListenPort;
        await _db.SaveSettingsAsync(settings);

        try
        {
            // A failure to update the startup entry is reported but doesn't undo the save, which
            // is already written.
            TrayAndStartupService.SetStartWithWindows(StartWithWindows);
        }
        catch (Exception ex)
        {
            SettingsError = $"Couldn't update the Windows startup entry: {ex.Message}";
        }

        // Rebinds only when the port changed and the receiver is running. A stopped receiver binds
        // the new port when it is next started.
        if (portChanged && IsServerRunning)
        {
            // While a file is arriving, the rebind waits. The notice goes into SettingsError,
            // which also suppresses the "Settings saved" status.
            if (IsTransferActive && !IsSending)
            {
                SettingsError = "Saved. The new port will apply after the current transfer finishes and receiving is restarted.";
            }
            else
            {
                // Stops before starting because the old listener still holds the socket. A failed
                // restart leaves receiving off, with the reason on the status bar.
                await _server.StopAsync();
                IsServerRunning = false;
                await StartReceiverAsync();
            }
        }
        // Uses the values just saved, but the port the receiver really listens on: a deferred port
        // is advertised once receiving restarts on it.
        _discovery.UpdateConfiguration(settings.DeviceName, IsServerRunning ? _server.ActivePort : settings.ListenPort, settings.DiscoveryEnabled);
        // The QR code embeds the port and device name, so a change here needs a fresh image.
        await GenerateQrCodeInternalAsync();

        if (string.IsNullOrEmpty(SettingsError)) StatusBarText = "Settings saved";
    }

    [RelayCommand]
    private async Task RunDiagnosticsAsync()
    {
        // Builds a plain-text report from local checks only. The self-connect has a 2-second
        // limit, so an unresponsive port can't stall the page.
        DiagnosticsReport = "Running connection test…";
        UpdateLocalIpSummary();
        var ips = UdpDiscoveryService.GetLocalIpAddresses();

        // Self-test the receiver by connecting to ourselves on the listen port.
        var tcpOk = false;
        try
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Connects to loopback on ListenPort. Any exception, including the timeout, leaves
            // tcpOk false.
            await tcp.ConnectAsync("127.0.0.1", ListenPort, cts.Token);
            tcpOk = true;
        }
        catch
        {
        }

        // Each check line starts with CheckResult's fixed-width OK or FAIL, so the labels line up
        // in a monospaced view.
        DiagnosticsReport =
            $"{CheckResult(ips.Count > 0)}  Network interfaces : {(ips.Count > 0 ? string.Join(", ", ips) : "None — connect to Wi-Fi, a hotspot, or Ethernet")}\n" +
            $"{CheckResult(IsServerRunning)}  Receiver           : {(IsServerRunning ? $"Running on TCP {ListenPort}" : "Stopped — turn on receiving")}\n" +
            $"{CheckResult(tcpOk)}  Local port check   : {(tcpOk ? "Port accepts connections" : "Port not reachable on this PC")}\n" +
            $"{CheckResult(DiscoveryEnabled)}  Discovery          : {(DiscoveryEnabled ? "Enabled on UDP 53317" : "Disabled in Settings")}\n" +
            $"      Nearby devices     : {NearbyDevices.Count}\n" +
            $"      Last server error  : {_server.LastError ?? "None"}\n\n" +
            $"Device ID    {_identity.DeviceId}\n" +
            $"Fingerprint  {FormatFullFingerprint(_identity.Fingerprint)}\n" +
            "Protocol     FSP/1.0\n\n" +
            "If other devices can't see this PC:\n" +
            "  • Put both devices on the same Wi-Fi, hotspot, or Ethernet network.\n" +
            "  • Allow FastSend through Windows Defender Firewall on Private networks\n" +
            $"    (TCP {ListenPort} and UDP 53317).\n" +
            "  • Set the network profile to Private (public networks block discovery).\n" +
            "  • If your router blocks multicast, connect by IP address or QR code instead.";
    }

    [RelayCommand]
    private void CopyDiagnostics()
    {
        try
        {
            Clipboard.SetText(DiagnosticsReport);
            StatusBarText = "Diagnostics copied to clipboard";
        }
        catch (Exception ex)
        {
            StatusBarText = $"Clipboard unavailable: {ex.Message}";
        }
    }

    [RelayCommand]
    private void OpenReceivedUrl(ReceivedTextItem? item)
    {
        // Only items that passed URL validation on arrival can be opened, and only after a
        // confirmation showing the full text and its domain.
        if (item is null || !item.IsValidUrl) return;

        var confirm = MessageBox.Show(
            $"Open this link in your browser?\n\n{item.Text}\n\nDomain: {item.UrlDomain}",
            "Open link", MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // UseShellExecute hands the trimmed URL to the Windows shell, which opens it with the
            // registered handler.
            Process.Start(new ProcessStartInfo(item.Text.Trim()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusBarText = $"Couldn't open link: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Navigate(string? page)
    {
        // The page arrives as a string command parameter, and text that isn't an integer is
        // ignored.
        if (int.TryParse(page, out var index))
            SelectedNavIndex = index;
    }

    public static string FormatBytes(long bytes) => SendItemInput.FormatBytes(bytes);

    /// <summary>Status column label for a diagnostics check.</summary>
    internal static string CheckResult(bool ok) =>
        ok ? "OK  " : "FAIL";

    /// <summary>
    /// Examples: 65 minutes gives 1h 5m, 200 seconds gives 3m 20s, and anything under a second,
    /// including zero, gives 1s.
    /// </summary>
    private static string FormatEta(TimeSpan eta)
    {
        if (eta.TotalHours >= 1) return $"{(int)eta.TotalHours}h {eta.Minutes}m";
        if (eta.TotalMinutes >= 1) return $"{(int)eta.TotalMinutes}m {eta.Seconds}s";
        return $"{Math.Max(1, eta.Seconds)}s";
    }

    /// <summary>Plain-language label for the transfer state the progress bar shows.</summary>
    private static string FriendlyState(TransferState s) => s switch
    {
        TransferState.Preparing => "Connecting…",
        TransferState.WaitingForApproval => "Waiting for approval…",
        TransferState.Transferring => "Transferring",
        TransferState.Verifying => "Verifying…",
        TransferState.Completed => "Completed",
        TransferState.Paused => "Paused",
        TransferState.Failed => "Failed",
        TransferState.Cancelled => "Cancelled",
        _ => s.ToString(),
    };

    /// <summary>
    /// The two known names match regardless of case. Null or empty reads "Unknown device", and any
    /// other value is shown as given, with its original case.
    /// </summary>
    private static string PlatformName(string? platform) => platform?.ToLowerInvariant() switch
    {
        "android" => "Android",
        "windows" => "Windows",
        null or "" => "Unknown device",
        _ => platform!,
    };

    /// <summary>
    /// Turns an exception into one user-facing sentence. Example: "ERR_TIMEOUT: peer slow" becomes
    /// the fixed timeout sentence, "ERR_OTHER: disk busy" becomes "disk busy", and "ERR_OTHER:"
    /// becomes "ERR_OTHER".
    /// </summary>
    private static string FriendlyError(Exception ex)
    {
        // ex.Message is often just "An error occurred while sending the request." —
        // the real reason (connection refused, SSL failure, ...) sits at the bottom
        // of the exception chain, so surface that instead.
        var detail = ex is HttpRequestException { InnerException: not null } http
            ? http.InnerException.Message
            : ex.Message;
        // HttpRequestException is checked before the ERR_ mapping, so its inner message appears
        // inside the unreachable sentence.
        if (ex is HttpRequestException)
            return $"The device couldn't be reached. ({detail})";
        if (ex is TaskCanceledException)
            return "The connection timed out.";

        // Transport/handler failures come back as "ERR_CODE: details" — map the
        // common ones to plain language, then strip the code prefix.
        var sep = detail.IndexOf(':');
        // Requires the ERR_ prefix and a colon. Since the prefix itself holds no colon, sep is
        // then at least 4, and the code keeps everything before it.
        if (detail.StartsWith("ERR_", StringComparison.Ordinal) && sep > 0)
        {
            var code = detail[..sep];
            var rest = detail[(sep + 1)..].Trim();
            return code switch
            {
                "ERR_TRANSFER_REJECTED" => "The other device declined the request.",
                "ERR_TIMEOUT" => "The other device didn't respond in time.",
                "ERR_IDENTITY_MISMATCH" => "Security check failed: the device's identity doesn't match. Re-pair the devices.",
                "ERR_EXPIRED_PAIRING" => "This pairing code has expired or was already used. Generate a new one.",
                "ERR_INSUFFICIENT_STORAGE" => "The other device doesn't have enough free space.",
                _ => rest.Length > 0 ? rest : code,
            };
        }
        return detail;
    }

    /// <summary>
    /// Example: a 200-character text cut at 160 keeps the first 160 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Fingerprints under 16 characters show unchanged. Longer ones show only the first 16 as four
    /// uppercase groups, so abcd1234ef567890… reads ABCD:1234:EF56:7890.
    /// </summary>
    private static string FormatShortFingerprint(string fp) =>
        fp.Length < 16 ? fp : $"{fp[..4]}:{fp[4..8]}:{fp[8..12]}:{fp[12..16]}".ToUpperInvariant();

    /// <summary>
    /// Only whole groups of four are joined, so a length not divisible by four leaves the tail out.
    /// For example, 10 characters show two groups.
    /// </summary>
    private static string FormatFullFingerprint(string fp) =>
        string.Join(":", Enumerable.Range(0, fp.Length / 4).Select(i => fp.Substring(i * 4, 4))).ToUpperInvariant();
}
