/*
 * Runs three discovery services on loopback sharing one UDP port. It checks that the two enabled
 * ones find each other with the right name, port, fingerprint and address, that a rename reaches
 * the peer, and that a disabled one never appears in any list.
 */
using System.Net;
using FastSend.Core.Discovery;
using FastSend.Core.Models;

namespace FastSend.Core.Tests;

public class DiscoveryTests
{
    /// <summary>Waits until the service's list holds a device that matches.</summary>
    private static Task<DiscoveredDevice> SeenAsync(UdpDiscoveryService service, Func<DiscoveredDevice, bool> match)
    {
        // TrySetResult because the handler keeps firing after the first match.
        var seen = new TaskCompletionSource<DiscoveredDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before Start, so the first list that matches cannot be missed.
        service.DevicesChanged += list =>
        {
            if (list.FirstOrDefault(match) is { } device) seen.TrySetResult(device);
        };
        // Ten seconds lets the test fail instead of hanging when no device is found.
        return seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task DevicesOnLoopbackSeeEachOtherAndRenamesButNotADisabledOne()
    {
        await using var a = await TestDevice.StartAsync("A");
        await using var b = await TestDevice.StartAsync("B");
        await using var c = await TestDevice.StartAsync("C");
        // A port nothing else holds, so the three services share it without meeting another
        // process.
        var udpPort = TestDevice.FreeUdpPort();
        using var discoveryA = new UdpDiscoveryService(a.Identity, a.Db, IPAddress.Loopback, udpPort);
        using var discoveryB = new UdpDiscoveryService(b.Identity, b.Db, IPAddress.Loopback, udpPort);
        using var discoveryC = new UdpDiscoveryService(c.Identity, c.Db, IPAddress.Loopback, udpPort);
        // Every list A raises is kept, for the final check that C never appeared.
        var lists = new List<IReadOnlyList<DiscoveredDevice>>();
        discoveryA.DevicesChanged += list => { lock (lists) lists.Add(list); };
        var aSeesB = SeenAsync(discoveryA, d => d.DeviceId == b.Identity.DeviceId);
        var bSeesA = SeenAsync(discoveryB, d => d.DeviceId == a.Identity.DeviceId);

        // Disabled from the start, C never opens a socket and so never announces.
        discoveryC.Start("C", c.Port, enabled: false);
        discoveryA.Start("A", a.Port, enabled: true);
        discoveryB.Start("B", b.Port, enabled: true);

        var seenB = await aSeesB;
        Assert.Equal(("B", b.Port, b.Identity.Fingerprint, "127.0.0.1"), (seenB.DeviceName, seenB.Port, seenB.Fingerprint, seenB.IpAddress));
        Assert.Equal(a.Port, (await bSeesA).Port);

        var renamed = SeenAsync(discoveryA, d => d.DeviceId == b.Identity.DeviceId && d.DeviceName == "B renamed");
        // The rename re-announces at once, and A sees the changed name as a change.
        discoveryB.UpdateConfiguration("B renamed", b.Port, enabled: true);
        await renamed;
        // One more announce-and-reply round before checking that C was never listed.
        await discoveryA.RefreshNowAsync();
        lock (lists)
        {
            Assert.DoesNotContain(lists.SelectMany(l => l), d => d.DeviceId == c.Identity.DeviceId);
        }
    }
}
