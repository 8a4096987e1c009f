/*
 * Keeps a live list of peers heard on a multicast group and tells listeners whenever it changes.
 * UpdateConfiguration opens the socket under _gate, then starts ReceiveLoopAsync and a timer. The
 * loop stores each valid announcement in _devices, answers those that ask for a reply, and raises
 * DevicesChanged when a peer is new or its details differ. The timer announces this device each
 * round and drops peers that have gone quiet. StopLocked tears all of this down and empties the
 * list, so a disabled or disposed service reports no devices.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using FastSend.Core.Data;
using FastSend.Core.Models;
using FastSend.Core.Security;

namespace FastSend.Core.Discovery;

/// <summary>
/// Finds nearby devices over UDP multicast. Each device announces itself every few seconds and
/// lists those it hears; one not heard for a few rounds leaves the list.
/// </summary>
public sealed class UdpDiscoveryService : IDisposable
{
    private static readonly IPAddress MulticastGroup = IPAddress.Parse("239.255.53.17");
    private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Three announce rounds. A peer is removed at the first timer tick more than 15 s after it was
    /// last heard: if it was last heard at 0 s, the tick at 15 s keeps it (0 is not below 0) and
    /// the tick at 20 s drops it.
    /// </summary>
    private static readonly TimeSpan DeviceTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long RefreshNowAsync waits for answers after asking for them.
    /// </summary>
    private static readonly TimeSpan ReplyWait = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so every peer reads and
    /// writes the same field names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly DeviceIdentityService _identity;
    private readonly FastSendDatabase _db;
    private readonly IPAddress? _localInterface;
    private readonly int _discoveryPort;
    /// <summary>
    /// Keyed by DeviceId. Each value holds the last announcement, the sender address taken from the
    /// packet, and its arrival time. The receive loop and the timer read and write it without
    /// taking _gate, so it has to be a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DeviceInfoResponse Info, string Ip, DateTimeOffset LastSeen)> _devices = new();
    /// <summary>
    /// Guards the socket, timer, token source, and the name and port that announcements carry;
    /// _devices is not under it.
    /// </summary>
    private readonly object _gate = new();

    private Socket? _socket;
    private Timer? _timer;
    private CancellationTokenSource? _receiveCts;
    private string _deviceName = string.Empty;
    private int _receiverPort;

    /// <summary>Raised from any thread with the whole current list.</summary>
    public event Action<IReadOnlyList<DiscoveredDevice>>? DevicesChanged;

    /// <summary>
    /// A null localInterface means any interface. port is the UDP discovery port that all peers
    /// must share; it is separate from the receiver port passed to UpdateConfiguration.
    /// </summary>
    public UdpDiscoveryService(DeviceIdentityService identity, FastSendDatabase db, IPAddress? localInterface = null, int port = 53317)
    {
        _identity = identity;
        _db = db;
        _localInterface = localInterface;
        _discoveryPort = port;
    }

    public void Start(string deviceName, int port, bool enabled) => UpdateConfiguration(deviceName, port, enabled);

    /// <summary>
    /// Safe to call repeatedly. The name and receiver port are always stored, so a running socket
    /// carries on and the next announcement carries the new values; a socket is only created when
    /// none is open.
    /// </summary>
    public void UpdateConfiguration(string deviceName, int port, bool enabled)
    {
        lock (_gate)
        {
            _deviceName = deviceName;
            _receiverPort = port;
            if (!enabled)
            {
                // Turning discovery off closes everything and returns before announcing anything.
                StopLocked();
                return;
            }

            if (_socket is null)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    // ReuseAddress lets several services on one host bind the same discovery port,
                    // as the three instances in the tests do.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Binding to any address on the shared port is what lets datagrams sent to the
                    // group arrive here.
                    socket.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));
                    var iface = _localInterface ?? IPAddress.Any;
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastGroup, iface));
                    if (_localInterface is not null)
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, _localInterface.GetAddressBytes());
                    // Loopback lets other instances on the same host hear this one. This device's
                    // own packets come back too and are dropped by the DeviceId check in the
                    // receive loop.
                    socket.MulticastLoopback = true;
                }
                catch (SocketException)
                {
                    // No network that carries multicast (or the port is held): discovery stays
                    // off until the next UpdateConfiguration, and connecting by address still works.
                    socket.Dispose();
                    return;
                }
                _socket = socket;
                _receiveCts = new CancellationTokenSource();
                // Not awaited. The loop ends when the token is cancelled or the socket is
                // disposed, both of which StopLocked does.
                _ = ReceiveLoopAsync(socket, _receiveCts.Token);
                // The first tick comes one interval later; the immediate announcement is the one
                // after the lock.
                _timer = new Timer(_ => OnTimer(), null, AnnounceInterval, AnnounceInterval);
            }
        }
        // Sent outside the lock and with wantsReply set, so the list fills now rather than after
        // the next rounds. If binding failed, _socket is still null and Announce does nothing.
        Announce(wantsReply: true);
    }

    /// <summary>
    /// Announces at once and asks every device that hears it to answer, then gives the answers a
    /// moment to arrive, so the caller can count the list when this completes.
    /// </summary>
    public async Task RefreshNowAsync()
    {
        Announce(wantsReply: true);
        // Answers that arrive after the delay are still recorded by the receive loop; they just
        // miss this wait.
        await Task.Delay(ReplyWait);
    }

    /// <summary>The IPv4 addresses of this machine's interfaces that are up, loopback left out.</summary>
    public static List<string> GetLocalIpAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();

    /// <summary>
    /// Runs on a thread-pool thread, so it can overlap with the receive loop.
    /// </summary>
    private void OnTimer()
    {
        Announce(wantsReply: false);
        var cutoff = DateTimeOffset.UtcNow - DeviceTimeout;
        var removed = false;
        // A ConcurrentDictionary may be enumerated while entries are removed from it.
        foreach (var (id, entry) in _devices)
        {
            if (entry.LastSeen < cutoff) removed |= _devices.TryRemove(id, out _);
        }
        // An event is raised only when something was actually dropped.
        if (removed) RaiseDevicesChanged();
    }

    /// <summary>
    /// Takes a snapshot of the socket and builds the message under _gate, then sends outside the
    /// lock, so a slow send never holds up configuration changes.
    /// </summary>
    private void Announce(bool wantsReply)
    {
        Socket? socket;
        Announcement message;
        lock (_gate)
        {
            socket = _socket;
            message = new Announcement(new DeviceInfoResponse
            {
                Protocol = "FSP/1.0",
                DeviceId = _identity.DeviceId,
                DeviceName = _deviceName,
                Platform = "windows",
                Port = _receiverPort,
                Fingerprint = _identity.Fingerprint
            }, wantsReply);
        }
        // The socket is null while discovery is off or after binding failed.
        if (socket is null) return;
        try
        {
            // The datagram is the JSON form of Announcement, sent to the group on the shared
            // discovery port.
            socket.SendTo(JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions), new IPEndPoint(MulticastGroup, _discoveryPort));
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // No network for now; the next round tries again.
        }
    }

    /// <summary>
    /// Handles one datagram at a time; each one is parsed, checked, recorded and possibly answered
    /// before the next receive starts.
    /// </summary>
    private async Task ReceiveLoopAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[8192];
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                // The Any:0 endpoint only tells the socket which address family to expect; the
                // real sender comes back in RemoteEndPoint.
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Cancellation, or a socket disposed by StopLocked, is the normal way out of the
                // loop.
                return;
            }
            catch (SocketException)
            {
                // Any other socket error skips that receive and keeps listening.
                continue;
            }

            Announcement? message;
            try
            {
                message = JsonSerializer.Deserialize<Announcement>(buffer.AsSpan(0, result.ReceivedBytes), JsonOptions);
            }
            catch (JsonException)
            {
                // Packets that are not valid JSON are ignored.
                continue;
            }

            var info = message?.Device;
            // Drops this device's own looped-back packets, packets from other protocols, and
            // entries without an id.
            if (info is null || info.Protocol != "FSP/1.0" || string.IsNullOrEmpty(info.DeviceId) || info.DeviceId == _identity.DeviceId)
                continue;

            // The address comes from the packet source, not from the message, so the list shows
            // where the peer was actually heard.
            var ip = ((IPEndPoint)result.RemoteEndPoint).Address.ToString();
            // An entry counts as changed only if it is new or a shown field differs. A repeat
            // announcement with the same details only refreshes LastSeen and raises nothing.
            var changed = !_devices.TryGetValue(info.DeviceId, out var known)
                          || known.Ip != ip || known.Info.DeviceName != info.DeviceName || known.Info.Platform != info.Platform
                          || known.Info.Port != info.Port || known.Info.Fingerprint != info.Fingerprint;
            // Written every time, so that LastSeen keeps the peer clear of the timeout.
            _devices[info.DeviceId] = (info, ip, DateTimeOffset.UtcNow);
            if (changed) RaiseDevicesChanged();
            // The reply itself never asks for a reply, so two peers do not keep answering each
            // other.
            if (message!.WantsReply) Announce(wantsReply: false);
        }
    }

    /// <summary>
    /// Builds the whole list afresh each time, sorted by name ignoring case. Trust is looked up in
    /// the database for every entry on every call.
    /// </summary>
    private void RaiseDevicesChanged()
    {
        var list = _devices.Values
            .OrderBy(d => d.Info.DeviceName, StringComparer.OrdinalIgnoreCase)
            .Select(d => new DiscoveredDevice
            {
                DeviceId = d.Info.DeviceId,
                DeviceName = d.Info.DeviceName,
                Platform = d.Info.Platform,
                IpAddress = d.Ip,
                Port = d.Info.Port,
                Fingerprint = d.Info.Fingerprint,
                IsTrusted = _db.IsFingerprintTrusted(d.Info.Fingerprint),
                IsOnline = true,
                LastSeen = d.LastSeen
            })
            .ToList();
        // Handlers run on whichever thread raised the change: the receive loop, the timer, or the
        // caller of UpdateConfiguration or Dispose.
        DevicesChanged?.Invoke(list);
    }

    /// <summary>
    /// The caller must hold _gate. The timer goes first so no more rounds start, cancelling ends
    /// the pending receive, and an empty list is raised only if peers were listed.
    /// </summary>
    private void StopLocked()
    {
        _timer?.Dispose();
        _timer = null;
        _receiveCts?.Cancel();
        _receiveCts?.Dispose();
        _receiveCts = null;
        _socket?.Dispose();
        _socket = null;
        if (!_devices.IsEmpty)
        {
            _devices.Clear();
            RaiseDevicesChanged();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            StopLocked();
        }
    }

    /// <summary>
    /// Serialized as {"device": {...}, "wantsReply": bool}. wantsReply asks every listener to
    /// announce back once.
    /// </summary>
    private sealed record Announcement(DeviceInfoResponse Device, bool WantsReply);
}
