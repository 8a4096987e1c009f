/*
 * Hold database rows as mutable property bags. Only TransferRecord has behaviour: it derives the
 * words the history list shows and whether a send may be repeated. AppSettingsRecord supplies the
 * values a fresh settings row starts with.
 */
namespace FastSend.Core.Models;

// One class per table of FastSendDatabase, one property per column. Times are Unix milliseconds.

public sealed class DeviceRecord
{
    public string Id { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public bool IsTrusted { get; set; }
    public long? PairedAt { get; set; }
    public long LastSeenAt { get; set; }
    public long? LastConnectedAt { get; set; }
}

public sealed class TransferRecord
{
    public string Id { get; set; } = string.Empty;
    /// <summary>"send" or "receive".</summary>
    public string Direction { get; set; } = string.Empty;
    public string SenderDeviceId { get; set; } = string.Empty;
    public string ReceiverDeviceId { get; set; } = string.Empty;
    public string PeerName { get; set; } = string.Empty;
    public string PeerIp { get; set; } = string.Empty;
    public int PeerPort { get; set; }
    public string PeerFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// The whole transfer's state; each TransferFileRecord keeps its own state alongside it.
    /// </summary>
    public TransferState Status { get; set; }
    /// <summary>"files", "folder" or "text".</summary>
    public string TransferType { get; set; } = "files";
    public string? TextPayload { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public long TransferredBytes { get; set; }
    public long CreatedAt { get; set; }
    public long? StartedAt { get; set; }
    public long? CompletedAt { get; set; }
    public string? ErrorCode { get; set; }

    // Words shown and searched on the History page.
    public string DirectionLabel => Direction == "send" ? "Sent" : "Received";

    /// <summary>
    /// Any type other than "text" or "folder" is shown as "Files".
    /// </summary>
    public string TypeLabel => TransferType switch
    {
        "text" => "Text",
        "folder" => "Folder",
        _ => "Files"
    };

    /// <summary>
    /// The three waiting states share one label. States not listed fall back to the enum name, so
    /// Failed shows as "Failed".
    /// </summary>
    public string StatusLabel => Status switch
    {
        TransferState.PendingApproval or TransferState.AwaitingAcceptance or TransferState.WaitingForApproval => "Waiting for approval",
        TransferState.Transferring => "In progress",
        TransferState.Rejected => "Declined",
        _ => Status.ToString()
    };

    /// <summary>A sent file transfer that failed or was cancelled can be sent again.</summary>
    public bool CanResume => Direction == "send" && TransferType != "text"
                             && Status is TransferState.Failed or TransferState.Cancelled;
}

public sealed class TransferFileRecord
{
    public string Id { get; set; } = string.Empty;
    public string TransferId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string LocalPath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string MimeType { get; set; } = "application/octet-stream";
    public string Sha256 { get; set; } = string.Empty;
    public TransferState Status { get; set; }
    public long TransferredBytes { get; set; }
    public int ChunkSize { get; set; }
}

public sealed class PairingSessionRecord
{
    public string Id { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// The SHA-256 of the token, as computed by ComputeStringSha256 when QrPairingService creates
    /// the code.
    /// </summary>
    public string TokenHash { get; set; } = string.Empty;
    /// <summary>
    /// Unix milliseconds, set to CodeLifetime after the code was made.
    /// </summary>
    public long ExpiresAt { get; set; }
    public long? UsedAt { get; set; }
}

/// <summary>
/// The single settings row. The initial values are what a first start saves.
/// </summary>
public sealed class AppSettingsRecord
{
    /// <summary>
    /// Read when the object is created, so it is the host name at that moment.
    /// </summary>
    public string DeviceName { get; set; } = Environment.MachineName;
    /// <summary>
    /// Downloads/FastSend under the user's profile folder.
    /// </summary>
    public string DownloadDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "FastSend");
    public string Theme { get; set; } = "System";
    public string Language { get; set; } = "en";
    public bool AutoAcceptTrusted { get; set; }
    public bool DiscoveryEnabled { get; set; } = true;
    public bool NotificationsEnabled { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public int HistoryRetentionDays { get; set; } = 90;
    /// <summary>
    /// The default receiver port; the discovery service defaults to a different UDP port.
    /// </summary>
    public int ListenPort { get; set; } = 53318;
}
