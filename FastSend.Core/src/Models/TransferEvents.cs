/*
 * Define the objects handed between the transfer code and the UI: send progress, an incoming
 * request awaiting a decision, received text, and receive progress. Only the approval request
 * carries behaviour, through its TaskCompletionSource, which links the waiting server to the
 * person's answer.
 */
namespace FastSend.Core.Models;

/// <summary>What the sender reports while a send runs.</summary>
public sealed class TransferProgressReport
{
    public string TransferId { get; set; } = string.Empty;
    public TransferState State { get; set; }
    public string? CurrentFileName { get; set; }
    public int CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    public long TransferredBytes { get; set; }
    public long TotalBytes { get; set; }
    public double BytesPerSecond { get; set; }
    /// <summary>
    /// Nullable, so no estimate can be reported.
    /// </summary>
    public TimeSpan? EstimatedRemaining { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// An incoming request waiting for the person at the receiver. The server waits on Decision.
/// </summary>
public sealed class IncomingTransferApprovalRequest
{
    public TransferPrepareRequest Request { get; set; } = new();
    public string SenderIp { get; set; } = string.Empty;
    /// <summary>
    /// Completed once with the answer and the CollisionPolicy to use.
    /// RunContinuationsAsynchronously keeps the waiting server code from running inside whichever
    /// thread sets the result.
    /// </summary>
    public TaskCompletionSource<(bool Accepted, CollisionPolicy Policy)> Decision { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class IncomingTextReceivedEventArgs
{
    public string TransferId { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string SenderPlatform { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Local time at the moment the object is created, unless it is set explicitly.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class IncomingTransferProgressEventArgs
{
    public string TransferId { get; set; } = string.Empty;
    public string PeerName { get; set; } = string.Empty;
    public TransferState State { get; set; }
    public long TransferredBytes { get; set; }
    public long TotalBytes { get; set; }
    public string? CurrentFileName { get; set; }
    public string? ErrorMessage { get; set; }
}
