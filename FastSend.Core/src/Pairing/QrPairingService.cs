/*
 * Makes pairing codes for this device and checks codes pasted from another one.
 * GenerateQrPairingAsync stores a session holding only the token's hash and expiry, then builds
 * the payload, serializes it to camelCase JSON and draws that JSON as a PNG QR image.
 * ParseAndValidateQr checks only the shape and expiry of a payload locally; whether the token is
 * accepted is decided where the session hash is consumed.
 */
using System.Text.Json;
using FastSend.Core.Data;
using FastSend.Core.Models;
using FastSend.Core.Security;
using QRCoder;

namespace FastSend.Core.Pairing;

/// <summary>
/// Makes short-lived pairing codes. The token travels only inside the code; the database keeps its
/// hash, which the receiver's /api/v1/pair/request endpoint consumes once.
/// </summary>
public sealed class QrPairingService
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly DeviceIdentityService _identity;
    private readonly FastSendDatabase _db;

    public QrPairingService(DeviceIdentityService identity, FastSendDatabase db)
    {
        _identity = identity;
        _db = db;
    }

    public async Task<(QrPairingPayload Payload, string Json, byte[] PngData)> GenerateQrPairingAsync(string host, int port, string deviceName)
    {
        // The plain token goes only into the returned payload; the database stores only its hash.
        var token = DeviceIdentityService.GenerateSecureToken(32);
        // Unix milliseconds five minutes from now; the same value goes into the session and the
        // payload, so both expire together.
        var expiresAt = DateTimeOffset.UtcNow.Add(CodeLifetime).ToUnixTimeMilliseconds();
        // Saved before anything is returned, so the session already exists when someone scans the
        // code.
        await _db.CreatePairingSessionAsync(new PairingSessionRecord
        {
            Id = Guid.NewGuid().ToString(),
            DeviceId = _identity.DeviceId,
            TokenHash = DeviceIdentityService.ComputeStringSha256(token),
            ExpiresAt = expiresAt
        });

        var payload = new QrPairingPayload
        {
            Ip = host,
            Port = port,
            Fingerprint = _identity.Fingerprint,
            Token = token,
            ExpiresAt = expiresAt,
            DeviceName = deviceName
        };
        // This JSON is the text inside the QR image and the input ParseAndValidateQr expects.
        var json = JsonSerializer.Serialize(payload, JsonOptions);

        using var generator = new QRCodeGenerator();
        // Error-correction level M; GetGraphic(10) draws each module 10 pixels wide.
        using var data = generator.CreateQrCode(json, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(10);
        return (payload, json, png);
    }

    /// <summary>
    /// Reads a pasted pairing code. ErrorMessage has the form "ERR_CODE: words".
    /// </summary>
    public static (bool Success, QrPairingPayload? Payload, string ErrorMessage) ParseAndValidateQr(string json)
    {
        QrPairingPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<QrPairingPayload>(json, JsonOptions);
        }
        catch (JsonException)
        {
            payload = null;
        }

        if (payload is null || string.IsNullOrWhiteSpace(payload.Ip) || payload.Port is < 1 or > 65535
            || string.IsNullOrWhiteSpace(payload.Fingerprint) || string.IsNullOrWhiteSpace(payload.Token))
        {
            return (false, null, "ERR_INVALID_PAIRING: This is not a FastSend pairing code.");
        }

        // A code expiring exactly now counts as expired. A payload without expiresAt reads as 0
        // and is refused here.
        if (payload.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            return (false, null, "ERR_EXPIRED_PAIRING: This pairing code has expired.");
        }

        return (true, payload, string.Empty);
    }
}
