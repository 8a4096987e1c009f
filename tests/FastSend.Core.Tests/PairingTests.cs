/*
 * Pair two running test devices through a pasted code, check that trust is stored on both sides,
 * that the same code cannot be used twice, and that revoking removes trust. A second test feeds
 * the parser an expired code and text that is not a pairing code.
 */
using System.Text.Json;
using FastSend.Core.Models;
using FastSend.Core.Pairing;

namespace FastSend.Core.Tests;

public class PairingTests
{
    [Fact]
    public async Task PastedCodePairsBothDevicesOnceAndRevokingEndsTrust()
    {
        await using var a = await TestDevice.StartAsync("Device A");
        await using var b = await TestDevice.StartAsync("Device B");
        var paired = new TaskCompletionSource<DeviceRecord>();
        // Registered before pairing starts, so the event cannot fire unseen.
        a.Server.DevicePaired += d => paired.TrySetResult(d);
        var (_, json, png) = await new QrPairingService(a.Identity, a.Db).GenerateQrPairingAsync("127.0.0.1", a.Port, a.Name);
        // The first four bytes of every PNG file are 0x89 followed by "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);

        var (ok, payload, _) = QrPairingService.ParseAndValidateQr(json);
        Assert.True(ok);
        await b.Client.PairWithQrPayloadAsync(payload!, b.Name);

        Assert.Equal(b.Identity.DeviceId, (await paired.Task.WaitAsync(TimeSpan.FromSeconds(5))).Id);
        Assert.Equal(a.Identity.Fingerprint, Assert.Single(await b.Db.GetTrustedDevicesAsync()).Fingerprint);
        Assert.Equal(b.Identity.Fingerprint, Assert.Single(await a.Db.GetTrustedDevicesAsync()).Fingerprint);
        // Reusing the same payload is refused with ERR_EXPIRED_PAIRING, which shows the token
        // works only once.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => b.Client.PairWithQrPayloadAsync(payload!, b.Name));
        Assert.StartsWith("ERR_EXPIRED_PAIRING", again.Message);

        await a.Db.RevokeTrustAsync(b.Identity.Fingerprint);
        Assert.Empty(await a.Db.GetTrustedDevicesAsync());
        // Both the list and the fingerprint lookup used by discovery reflect the revocation at
        // once.
        Assert.False(a.Db.IsFingerprintTrusted(b.Identity.Fingerprint));
    }

    [Fact]
    public void ExpiredCodesAndOtherTextAreRefused()
    {
        // Well-formed apart from an expiry one second in the past, so only the expiry check can
        // refuse it.
        var expired = JsonSerializer.Serialize(new QrPairingPayload
        {
            Ip = "127.0.0.1", Port = 53318, Fingerprint = "ab", Token = "t",
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeMilliseconds()
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        var (ok, _, error) = QrPairingService.ParseAndValidateQr(expired);
        Assert.False(ok);
        Assert.StartsWith("ERR_EXPIRED_PAIRING", error);
        // "hello" is not JSON at all, and the second text lacks a fingerprint and token.
        foreach (var text in new[] { "hello", "{\"ip\":\"127.0.0.1\",\"port\":53318}" })
        {
            Assert.False(QrPairingService.ParseAndValidateQr(text).Success);
        }
    }
}
