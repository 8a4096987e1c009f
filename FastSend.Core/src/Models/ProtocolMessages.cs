/*
 * Plain property bags for the messages peers exchange: device info, pairing, transfer prepare and
 * status, chunk uploads, resume queries, completion, errors, and the contents of a pairing code.
 * They hold no logic. Strings default to empty rather than null, so an absent JSON field reads as
 * an empty string.
 */
namespace FastSend.Core.Models;

// The FSP/1.0 wire types, sent as JSON with the web defaults (camelCase names).

public sealed class DeviceInfoResponse
{
    /// <summary>
    /// The discovery receiver ignores any device info whose Protocol is not exactly "FSP/1.0".
    /// </summary>
    public string Protocol { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    /// <summary>
    /// In announcements this is the receiver port from UpdateConfiguration, not the UDP discovery
    /// port.
    /// </summary>
    public int Port { get; set; }
    /// <summary>
    /// Discovery uses this fingerprint to look up whether the device is trusted.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;
}

public sealed class PairRequest
{
    public string Protocol { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

public sealed class PairResponse
{
    public string Protocol { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
}

public sealed class TransferFileDescriptor
{
    public string FileId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    /// <summary>
    /// Applies when the sender gives no type.
    /// </summary>
    public string MimeType { get; set; } = "application/octet-stream";
    public string Sha256 { get; set; } = string.Empty;
    public int ChunkSize { get; set; }
}

public sealed class TransferPrepareRequest
{
    public string Protocol { get; set; } = string.Empty;
    public string TransferId { get; set; } = string.Empty;
    public string SenderDeviceId { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string SenderPlatform { get; set; } = string.Empty;
    public string SenderFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// TransferRecord documents the kinds as "files", "folder" or "text".
    /// </summary>
    public string TransferType { get; set; } = "files";
    /// <summary>Recomputed by the receiver from Files for a file transfer.</summary>
    public int TotalFiles { get; set; }
    /// <summary>Recomputed by the receiver from Files for a file transfer.</summary>
    public long TotalBytes { get; set; }
    public string? TextPayload { get; set; }
    public List<TransferFileDescriptor> Files { get; set; } = new();
}

public sealed class TransferPrepareResponse
{
    public string Protocol { get; set; } = string.Empty;
    public string TransferId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? SessionToken { get; set; }
    public int PollIntervalMs { get; set; }
}

public sealed class TransferStatusResponse
{
    public string TransferId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? SessionToken { get; set; }
}

public sealed class ChunkUploadResponse
{
    public int ChunkIndex { get; set; }
    public bool Verified { get; set; }
    public long ReceivedBytes { get; set; }
}

public sealed class ResumeQueryResponse
{
    public string TransferId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public List<ResumeFileInfo> Files { get; set; } = new();
}

public sealed class ResumeFileInfo
{
    public string FileId { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// Indexes of the chunks of this file that the receiver reports as verified.
    /// </summary>
    public List<int> VerifiedChunks { get; set; } = new();
}

public sealed class CompleteTransferResponse
{
    public string TransferId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool Verified { get; set; }
}

public sealed class ErrorResponse
{
    public ErrorDetail Error { get; set; } = new();
}

public sealed class ErrorDetail
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Suggestion { get; set; } = string.Empty;
    /// <summary>
    /// Marks an error after which trying the same request again may succeed.
    /// </summary>
    public bool Retryable { get; set; }
}

/// <summary>
/// What a pairing QR code holds. ExpiresAt is in Unix milliseconds.
/// </summary>
public sealed class QrPairingPayload
{
    /// <summary>
    /// ParseAndValidateQr requires Ip, a Port from 1 to 65535, Fingerprint and Token; DeviceName is
    /// not checked.
    /// </summary>
    public string Ip { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Fingerprint { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public long ExpiresAt { get; set; }
    public string DeviceName { get; set; } = string.Empty;
}
