/*
 * Test the receiver side of a running device. A probe reports the device's identity and pins its
 * certificate fingerprint, the server can stop and restart on a new port, clearing history spares
 * transfers still waiting, and settings and identity persist across restarts.
 */
using FastSend.Core.Models;

namespace FastSend.Core.Tests;

public class ReceiverTests
{
    [Fact]
    public async Task ProbeTiesTheDeviceToItsCertificateAndRefusesAnotherFingerprint()
    {
        await using var a = await TestDevice.StartAsync("Device A");
        await using var b = await TestDevice.StartAsync("Device B");

        // Returns the device info together with the fingerprint of the certificate the server
        // presented.
        var (info, fingerprint) = await b.Client.ProbeDeviceAsync("127.0.0.1", a.Port);

        Assert.Equal((a.Identity.DeviceId, "Device A", a.Port), (info.DeviceId, info.DeviceName, info.Port));
        Assert.Equal(a.Identity.Fingerprint, fingerprint);
        // B's own fingerprint is given as the one expected, so A's certificate does not match and
        // the request fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => b.Client.ProbeDeviceAsync("127.0.0.1", a.Port, b.Identity.Fingerprint));
    }

    [Fact]
    public async Task ReceiverStopsAndRestartsOnANewPort()
    {
        await using var a = await TestDevice.StartAsync("Device A");
        await using var b = await TestDevice.StartAsync("Device B");
        var oldPort = a.Port;

        await a.Server.StopAsync();
        Assert.False(a.Server.IsRunning);
        // Once stopped, the old port no longer answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => b.Client.ProbeDeviceAsync("127.0.0.1", oldPort));

        var newPort = TestDevice.FreeTcpPort();
        await a.Server.StartAsync(newPort);
        Assert.Equal((true, newPort), (a.Server.IsRunning, a.Server.ActivePort));
        // The port the device reports follows the server to its new port.
        Assert.Equal(newPort, (await b.Client.ProbeDeviceAsync("127.0.0.1", newPort)).Info.Port);
    }

    [Fact]
    public async Task ClearingHistoryKeepsTransfersStillWaiting()
    {
        await using var a = await TestDevice.StartAsync("Device A");
        foreach (var (id, state) in new[] { ("done", TransferState.Completed), ("waiting", TransferState.AwaitingAcceptance), ("failed", TransferState.Failed) })
        {
            await a.Db.InsertTransferAsync(new TransferRecord
            {
                Id = id, Direction = "send", SenderDeviceId = "x", ReceiverDeviceId = "y", Status = state,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, []);
        }

        await a.Db.ClearTransferHistoryAsync();

        // Completed and Failed rows are removed; the AwaitingAcceptance row stays.
        Assert.Equal("waiting", Assert.Single(await a.Db.GetTransferHistoryAsync()).Id);
    }

    [Fact]
    public async Task FirstStartSavesDefaultsAndLaterStartsReadWhatWasSavedAndTheSameIdentity()
    {
        await using var a = await TestDevice.StartAsync("Device A");
        // A new database file in the same folder, so it behaves like a first start.
        var fresh = new FastSend.Core.Data.FastSendDatabase(Path.Combine(a.Root, "second.db"));

        var defaults = await fresh.GetSettingsAsync();
        // These match the initial values of AppSettingsRecord.
        Assert.Equal(("System", 53318, true, false), (defaults.Theme, defaults.ListenPort, defaults.DiscoveryEnabled, defaults.AutoAcceptTrusted));
        defaults.Theme = "Dark";
        defaults.ListenPort = 50000;
        await fresh.SaveSettingsAsync(defaults);

        // A separate instance on the same file reads back the saved values, not the defaults.
        var again = await new FastSend.Core.Data.FastSendDatabase(Path.Combine(a.Root, "second.db")).GetSettingsAsync();
        Assert.Equal(("Dark", 50000), (again.Theme, again.ListenPort));
        // The identity is kept too, so paired devices still recognise this one.
        var identity = new FastSend.Core.Security.DeviceIdentityService(a.Root);
        Assert.Equal((a.Identity.DeviceId, a.Identity.Fingerprint), (identity.DeviceId, identity.Fingerprint));
    }
}
