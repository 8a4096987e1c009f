using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace FastSend.Core.Security;

/// <summary>
/// This device's identity: a DeviceId and a self-signed TLS certificate, created on the first start
/// and kept as a PFX in the data folder. The DeviceId is the certificate's common name, so the two
/// can never part. Every hash this class gives is lower-case hex.
/// </summary>
public sealed class DeviceIdentityService
{
    private const string CertificateFileName = "identity.pfx";

    public string DeviceId { get; }
    public X509Certificate2 Certificate { get; }
    public string Fingerprint { get; }

    public DeviceIdentityService(string? dataDirectory = null)
    {
        var dir = dataDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastSend");
        Directory.CreateDirectory(dir);
        var pfxPath = Path.Combine(dir, CertificateFileName);

        if (!File.Exists(pfxPath))
        {
            File.WriteAllBytes(pfxPath, CreateCertificatePfx(Guid.NewGuid().ToString()));
        }

        // Loaded from the saved PFX so the private key is usable by TLS on every platform.
        Certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null, X509KeyStorageFlags.UserKeySet);
        DeviceId = Certificate.GetNameInfo(X509NameType.SimpleName, false);
        Fingerprint = ComputeCertificateFingerprint(Certificate);
    }

    private static byte[] CreateCertificatePfx(string deviceId)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={deviceId}, O=FastSend", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var now = DateTimeOffset.UtcNow;
        using var cert = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
        return cert.Export(X509ContentType.Pfx);
    }

    public static string ComputeStringSha256(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static string ComputeBytesSha256(ReadOnlySpan<byte> data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));

    public static async Task<string> ComputeFileSha256Async(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }

    /// <summary>SHA-256 of the certificate's DER bytes.</summary>
    public static string ComputeCertificateFingerprint(X509Certificate2 certificate) =>
        ComputeBytesSha256(certificate.RawData);

    /// <summary>Random bytes as URL-safe Base64 text.</summary>
    public static string GenerateSecureToken(int byteCount) =>
        Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(byteCount));

    public static bool ValidatePeerCertificate(X509Certificate2 certificate, string expectedFingerprint) =>
        string.Equals(ComputeCertificateFingerprint(certificate), expectedFingerprint, StringComparison.OrdinalIgnoreCase);
}
