namespace FastSend.Core.Models;

/// <summary>
/// Stored by name in the Transfer and TransferFile tables; FastSendDatabase's SQL names
/// Transferring, Completed, Failed, Cancelled and Rejected literally.
/// </summary>
public enum TransferState
{
    PendingApproval,
    AwaitingAcceptance,
    WaitingForApproval,
    Pending,
    Preparing,
    Transferring,
    Paused,
    Verifying,
    Completed,
    Failed,
    Cancelled,
    Rejected
}

/// <summary>
/// What the receiver does when a file's name is already taken. Rename is the default (0), so a
/// transfer that never sets a policy never overwrites a file.
/// </summary>
public enum CollisionPolicy
{
    Rename,
    Skip,
    Replace
}
