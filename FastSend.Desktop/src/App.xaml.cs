using System.Windows;
using FastSend.Core.Data;
using FastSend.Core.Discovery;
using FastSend.Core.Networking;
using FastSend.Core.Pairing;
using FastSend.Core.Security;
using FastSend.Core.Transfer;
using FastSend.Desktop.Services;
using FastSend.Desktop.ViewModels;
using Microsoft.Extensions.Logging;

namespace FastSend.Desktop;

/// <summary>
/// The start: creates the core services and the view model, shows the main window, then loads
/// settings and starts receiving and discovery.
/// </summary>
public partial class App : Application
{
    private ILoggerFactory? _loggerFactory;
    private FastSendServer? _server;
    private UdpDiscoveryService? _discovery;
    private TrayAndStartupService? _tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var identity = new DeviceIdentityService();
        var db = new FastSendDatabase();
        _loggerFactory = LoggerFactory.Create(builder => builder.AddDebug());
        _server = new FastSendServer(identity, db, _loggerFactory.CreateLogger<FastSendServer>());
        var client = new FastSendClient(identity, db);
        _discovery = new UdpDiscoveryService(identity, db);
        var qrService = new QrPairingService(identity, db);
        var tray = _tray = new TrayAndStartupService();
        var viewModel = new MainViewModel(identity, db, _discovery, _server, client, qrService, tray);

        var window = new MainWindow { DataContext = viewModel };
        tray.BringToFrontRequested = () =>
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        };
        // Closing hides the window to the tray while that setting is on; the tray's Exit quits.
        window.Closing += (_, args) =>
        {
            if (viewModel.MinimizeToTray && !tray.IsExiting)
            {
                args.Cancel = true;
                window.Hide();
            }
        };
        MainWindow = window;
        window.Show();

        await viewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stopped off the UI thread: the server's awaits would otherwise wait for this thread.
        if (_server is not null) Task.Run(() => _server.DisposeAsync().AsTask()).Wait();
        _discovery?.Dispose();
        _tray?.Dispose();
        _loggerFactory?.Dispose();
        base.OnExit(e);
    }
}
