/*
 * Builds a complete device for transfer tests in a fresh temp folder. The constructor creates the
 * database, identity, server and client over that folder. StartAsync then writes the device's
 * settings and starts the server on a free loopback port. AsTarget and TrustAsync let two such
 * devices address and trust each other. DisposeAsync stops the server and deletes the folder, so
 * each device must be disposed when its test ends.
 */
using System.Net;
using System.Net.Sockets;
using FastSend.Core.Data;
using FastSend.Core.Models;
using FastSend.Core.Networking;
using FastSend.Core.Security;
using FastSend.Core.Transfer;
using Microsoft.Extensions.Logging.Abstractions;

namespace FastSend.Core.Tests;

/// <summary>
/// One device of a test, wired as the app wires it: its own data folder, database, identity,
/// download folder, receiver on a free loopback port, and client.
/// </summary>
public sealed class TestDevice : IAsyncDisposable
{
    /// <summary>
    /// A new, uniquely named temp folder per device, so two devices in one test never share a
    /// database, identity or download folder.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("fastsend-test-").FullName;
    public string DownloadDirectory => Path.Combine(Root, "Downloads");
    public FastSendDatabase Db { get; }
    public DeviceIdentityService Identity { get; }
    public FastSendServer Server { get; }
    public FastSendClient Client { get; }
    public string Name { get; }
    public int Port { get; private set; }

    private TestDevice(string name)
    {
        Name = name;
        Db = new FastSendDatabase(Path.Combine(Root, "fastsend.db"));
        Identity = new DeviceIdentityService(Root);
        Server = new FastSendServer(Identity, Db, NullLogger<FastSendServer>.Instance);
        Client = new FastSendClient(Identity, Db);
    }

    /// <summary>
    /// Settings are saved before the server starts, so the name, download folder and auto-accept
    /// flag are already in the database when the first request can arrive.
    /// </summary>
    public static async Task<TestDevice> StartAsync(string name, bool autoAcceptTrusted = false)
    {
        var device = new TestDevice(name);
        var settings = await device.Db.GetSettingsAsync();
        settings.DeviceName = name;
        settings.DownloadDirectory = device.DownloadDirectory;
        settings.AutoAcceptTrusted = autoAcceptTrusted;
        await device.Db.SaveSettingsAsync(settings);
        device.Port = FreeTcpPort();
        await device.Server.StartAsync(device.Port);
        return device;
    }

    /// <summary>This device as another device's send target.</summary>
    public DiscoveredDevice AsTarget() => new()
    {
        DeviceId = Identity.DeviceId,
        DeviceName = Name,
        Platform = "windows",
        IpAddress = "127.0.0.1",
        Port = Port,
        Fingerprint = Identity.Fingerprint
    };

    /// <summary>Marks other as trusted here, as Accept and trust does.</summary>
    public Task TrustAsync(TestDevice other) => Db.UpsertDeviceAsync(new DeviceRecord
    {
        Id = other.Identity.DeviceId,
        DeviceName = other.Name,
        Platform = "windows",
        Fingerprint = other.Identity.Fingerprint,
        IsTrusted = true,
        LastSeenAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    });

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port, and the listener is stopped again so the
    /// server can take that port.
    /// </summary>
    public static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        // The same approach for UDP; the using disposes the socket on return, which releases the
        // port.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        // Pooled SQLite connections keep the database file open, and that would make deleting the
        // folder below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
