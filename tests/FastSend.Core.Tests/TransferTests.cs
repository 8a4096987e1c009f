/*
 * Runs two TestDevice instances against each other over loopback and checks whole transfers from
 * end to end. The cases are file content and folder layout, name collisions under Rename and
 * Replace, a declined send and an unreachable receiver, trusted text, certificate-based trust with
 * chunk hash checks and resume, and cancellation. Each test starts its own sender and receiver and
 * settles approval through the receiver's TransferApprovalRequested event. It then drives the
 * sender's client and asserts on the receiver's download folder and on both databases' transfer
 * history.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using FastSend.Core.Models;
using FastSend.Core.Security;

namespace FastSend.Core.Tests;

public class TransferTests
{
    /// <summary>
    /// Implements IProgress directly rather than using Progress&lt;T&gt;, so Report runs inline on
    /// the reporting thread and the optional callback can act, as the cancel test does, before the
    /// send goes on. The concurrent queue lets reports from several threads be kept without a lock.
    /// </summary>
    private sealed class Recorder(Action<TransferProgressReport>? onReport = null) : IProgress<TransferProgressReport>
    {
        public ConcurrentQueue<TransferProgressReport> Reports { get; } = new();
        public void Report(TransferProgressReport value)
        {
            Reports.Enqueue(value);
            onReport?.Invoke(value);
        }
    }

    /// <summary>
    /// Creates any missing parent folders first, so nested relative paths such as Album/inner.txt
    /// can be written, and returns the full path for use as FullPath.
    /// </summary>
    private static string WriteFile(string root, string relativePath, byte[] content)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task AcceptedFilesArriveByteForByteAndBothHistoriesComplete()
    {
        await using var sender = await TestDevice.StartAsync("Sender");
        await using var receiver = await TestDevice.StartAsync("Receiver");
        // Answers every approval request with accept and the Rename collision policy.
        receiver.Server.TransferApprovalRequested += req => req.Decision.TrySetResult((true, CollisionPolicy.Rename));

        // (1024 * 1024 * 5) / 2 is 2,621,440 bytes of random data, so a byte misplaced anywhere
        // fails the comparison below.
        var big = new byte[(1024 * 1024 * 5) / 2];
        Random.Shared.NextBytes(big);
        var source = Path.Combine(sender.Root, "source");
        var items = new List<SendItemInput>
        {
            new() { FullPath = WriteFile(source, "big.bin", big), RelativePath = "big.bin", FileSize = big.Length },
            new() { FullPath = WriteFile(source, "empty.txt", []), RelativePath = "empty.txt" },
            new() { FullPath = WriteFile(source, "Album/inner.txt", "hello"u8.ToArray()), RelativePath = "Album/inner.txt", FileSize = 5 }
        };
        var progress = new Recorder();

        // The () => false argument is the pause check, so this send is never asked to pause; the
        // last test passes a check that turns true.
        await sender.Client.SendFilesAsync(receiver.AsTarget(), sender.Name, items, progress, () => false, CancellationToken.None);

        Assert.Equal(big, File.ReadAllBytes(Path.Combine(receiver.DownloadDirectory, "big.bin")));
        Assert.Empty(File.ReadAllBytes(Path.Combine(receiver.DownloadDirectory, "empty.txt")));
        Assert.Equal("hello"u8.ToArray(), File.ReadAllBytes(Path.Combine(receiver.DownloadDirectory, "Album", "inner.txt")));
        // No .part file may remain anywhere under the download folder once the send has finished.
        Assert.Empty(Directory.GetFiles(receiver.DownloadDirectory, "*.part", SearchOption.AllDirectories));
        // The view model shows "Connecting…" for Preparing and names the device for WaitingForApproval.
        var states = progress.Reports.Select(r => r.State).ToList();
        Assert.True(states.IndexOf(TransferState.Preparing) < states.IndexOf(TransferState.WaitingForApproval));
        Assert.Equal(TransferState.Completed, states[^1]);
        var sent = Assert.Single(await sender.Db.GetTransferHistoryAsync());
        var received = Assert.Single(await receiver.Db.GetTransferHistoryAsync());
        Assert.Equal((TransferState.Completed, "folder"), (sent.Status, sent.TransferType));
        // The empty file adds nothing, so the receiver's total is 2,621,440 + 5 = 2,621,445 bytes.
        Assert.Equal((TransferState.Completed, big.Length + 5L), (received.Status, received.TotalBytes));
    }

    [Fact]
    public async Task AutoAcceptedFileWithATakenNameIsRenamedAndReplaceOverwrites()
    {
        await using var sender = await TestDevice.StartAsync("Sender");
        // With auto-accept on and the sender trusted, no approval handler is attached, and the
        // first send still completes.
        await using var receiver = await TestDevice.StartAsync("Receiver", autoAcceptTrusted: true);
        await receiver.TrustAsync(sender);
        WriteFile(receiver.DownloadDirectory, "note.txt", "old"u8.ToArray());
        var path = WriteFile(sender.Root, "note.txt", "new"u8.ToArray());
        List<SendItemInput> items = [new SendItemInput { FullPath = path, RelativePath = "note.txt", FileSize = 3 }];

        await sender.Client.SendFilesAsync(receiver.AsTarget(), sender.Name, items, new Recorder(), () => false, CancellationToken.None);

        // The existing note.txt keeps its old content, and the incoming file is placed beside it
        // with " (1)" before the extension.
        Assert.Equal("old", File.ReadAllText(Path.Combine(receiver.DownloadDirectory, "note.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(receiver.DownloadDirectory, "note (1).txt")));

        // A person who accepts with Replace gets the file under its own name.
        await receiver.Db.RevokeTrustAsync(sender.Identity.Fingerprint);
        // Revoking trust above makes this send go through approval, and this handler answers with
        // accept and Replace.
        receiver.Server.TransferApprovalRequested += req => req.Decision.TrySetResult((true, CollisionPolicy.Replace));
        File.WriteAllText(path, "newer");
        // The declared size must match the 5 bytes of "newer".
        items[0].FileSize = 5;
        await sender.Client.SendFilesAsync(receiver.AsTarget(), sender.Name, items, new Recorder(), () => false, CancellationToken.None);
        Assert.Equal("newer", File.ReadAllText(Path.Combine(receiver.DownloadDirectory, "note.txt")));
        // Two files remain: the replaced note.txt and note (1).txt from the first send.
        Assert.Equal(2, Directory.GetFiles(receiver.DownloadDirectory).Length);
    }

    [Fact]
    public async Task DeclinedSendThrowsRejectedAndIsRecordedAsRejected()
    {
        await using var sender = await TestDevice.StartAsync("Sender");
        await using var receiver = await TestDevice.StartAsync("Receiver");
        // Declines every request.
        receiver.Server.TransferApprovalRequested += req => req.Decision.TrySetResult((false, CollisionPolicy.Rename));
        var path = WriteFile(sender.Root, "a.txt", "abc"u8.ToArray());

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => sender.Client.SendFilesAsync(
            receiver.AsTarget(), sender.Name, [new SendItemInput { FullPath = path, RelativePath = "a.txt", FileSize = 3 }],
            new Recorder(), () => false, CancellationToken.None));

        Assert.StartsWith("ERR_TRANSFER_REJECTED", ex.Message);
        Assert.Equal(TransferState.Rejected, Assert.Single(await sender.Db.GetTransferHistoryAsync()).Status);
        Assert.False(File.Exists(Path.Combine(receiver.DownloadDirectory, "a.txt")));

        // A receiver that can't be reached leaves a failed row, not one still waiting.
        await receiver.Server.StopAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => sender.Client.SendFilesAsync(
            receiver.AsTarget(), sender.Name, [new SendItemInput { FullPath = path, RelativePath = "a.txt", FileSize = 3 }],
            new Recorder(), () => false, CancellationToken.None));
        // Order sorts the statuses by enum value, so the check holds whichever row the history
        // returns first.
        Assert.Equal([TransferState.Failed, TransferState.Rejected],
            (await sender.Db.GetTransferHistoryAsync()).Select(r => r.Status).Order());
    }

    [Fact]
    public async Task TextFromTrustedSenderIsAutoAcceptedAndRaised()
    {
        await using var sender = await TestDevice.StartAsync("Sender");
        await using var receiver = await TestDevice.StartAsync("Receiver", autoAcceptTrusted: true);
        await receiver.TrustAsync(sender);
        var received = new TaskCompletionSource<IncomingTextReceivedEventArgs>();
        receiver.Server.TextReceived += e => received.TrySetResult(e);
        // This handler throws if the receiver ever raises an approval request for this trusted
        // sender.
        receiver.Server.TransferApprovalRequested += _ => Assert.Fail("A trusted sender must not be asked about.");

        await sender.Client.SendTextAsync(receiver.AsTarget(), sender.Name, "https://example.org/page");

        // WaitAsync bounds the wait at ten seconds, so a TextReceived event that never comes fails
        // the test rather than hanging it.
        var text = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("https://example.org/page", "Sender"), (text.Text, text.SenderName));
        Assert.Equal(TransferState.Completed, Assert.Single(await sender.Db.GetTransferHistoryAsync()).Status);
    }

    [Fact]
    public async Task ReceiverTrustsTheCertificateNotTheClaimRefusesABadChunkAndResumesFromVerifiedChunks()
    {
        await using var sender = await TestDevice.StartAsync("Sender");
        await using var receiver = await TestDevice.StartAsync("Receiver", autoAcceptTrusted: true);
        await receiver.TrustAsync(sender);
        var baseUrl = $"https://127.0.0.1:{receiver.Port}/api/v1/transfer";
        // One 1 MiB chunk plus 7 bytes: with ChunkSize 1048576 the file splits into chunk 0 of
        // 1,048,576 bytes and chunk 1 of 7 bytes.
        var data = new byte[1048576 + 7];
        Random.Shared.NextBytes(data);
        var request = new TransferPrepareRequest
        {
            Protocol = "FSP/1.0",
            TransferId = Guid.NewGuid().ToString(),
            SenderDeviceId = sender.Identity.DeviceId,
            SenderName = sender.Name,
            SenderFingerprint = sender.Identity.Fingerprint,
            Files = [new TransferFileDescriptor { FileId = "f0", FileName = "p.bin", RelativePath = "p.bin", FileSize = data.Length, Sha256 = DeviceIdentityService.ComputeBytesSha256(data), ChunkSize = 1048576 }]
        };
        // Claiming the trusted fingerprint without its certificate is no reason to accept.
        using var impostor = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // This client accepts any server certificate but presents no client certificate, so the
        // fingerprint written in the request body is its only evidence of identity, and the
        // receiver answers "rejected".
        var claimed = await impostor.PostAsJsonAsync($"{baseUrl}/prepare", request);
        Assert.Equal("rejected", (await claimed.Content.ReadFromJsonAsync<TransferPrepareResponse>())!.Status);

        // This client presents the sender's own certificate through
        // LocalCertificateSelectionCallback, and that is what makes the same claim acceptable.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true, LocalCertificateSelectionCallback = (_, _, _, _, _) => sender.Identity.Certificate }
        });
        (request.TransferId, request.Files[0].FileId) = (Guid.NewGuid().ToString(), "f1");
        var prepare = await http.PostAsJsonAsync($"{baseUrl}/prepare", request);
        var accepted = (await prepare.Content.ReadFromJsonAsync<TransferPrepareResponse>())!;
        Assert.Equal("accepted", accepted.Status);

        // Sends the first 1,048,576 bytes as chunk 0 of f1, with the session token from prepare
        // and a SHA-256 header chosen by the caller, so the same bytes can be sent first with a
        // wrong hash and then with the right one.
        async Task<HttpResponseMessage> PutFirstChunkAsync(string sha256)
        {
            using var put = new HttpRequestMessage(HttpMethod.Put, $"{baseUrl}/{accepted.TransferId}/files/f1/chunks/0") { Content = new ByteArrayContent(data, 0, 1048576) };
            put.Headers.Add("X-FastSend-Token", accepted.SessionToken);
            put.Headers.Add("X-Chunk-Offset", "0");
            put.Headers.Add("X-Chunk-Size", "1048576");
            put.Headers.Add("X-Chunk-SHA256", sha256);
            return await http.SendAsync(put);
        }
        // The body is correct but the header hash is of other bytes, so the receiver refuses with
        // 422 and ERR_CHECKSUM_MISMATCH.
        var response = await PutFirstChunkAsync(DeviceIdentityService.ComputeBytesSha256("tampered"u8));
        Assert.Equal(422, (int)response.StatusCode);
        Assert.Equal("ERR_CHECKSUM_MISMATCH", (await response.Content.ReadFromJsonAsync<ErrorResponse>())!.Error.Code);

        // After the first chunk, the sender resumes the same transfer and sends only the rest.
        Assert.True((await PutFirstChunkAsync(DeviceIdentityService.ComputeBytesSha256(data.AsSpan(0, 1048576)))).IsSuccessStatusCode);
        var progress = new Recorder();
        // Passing the accepted transfer id and session token resumes that transfer instead of
        // preparing a new one, and the test expects exactly one Transferring report for the
        // remaining 7-byte chunk.
        await sender.Client.SendFilesAsync(receiver.AsTarget(), sender.Name,
            [new SendItemInput { FullPath = WriteFile(sender.Root, "p.bin", data), RelativePath = "p.bin", FileSize = data.Length }],
            progress, () => false, CancellationToken.None, accepted.TransferId, accepted.SessionToken);
        // The whole file matches, so the chunk stored earlier and the chunk sent now were joined
        // in the right order.
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(receiver.DownloadDirectory, "p.bin")));
        Assert.Single(progress.Reports, r => r.State == TransferState.Transferring);
    }

    [Fact]
    public async Task SenderThatCancelsLeavesNoPartialFileAndReceiverReportsCancelled()
    {
        await using var sender = await TestDevice.StartAsync("Sender");
        await using var receiver = await TestDevice.StartAsync("Receiver", autoAcceptTrusted: true);
        await receiver.TrustAsync(sender);
        var cancelled = new TaskCompletionSource();
        // Completes once the receiver reports its side of the transfer as Cancelled.
        receiver.Server.TransferProgressChanged += e => { if (e.State == TransferState.Cancelled) cancelled.TrySetResult(); };
        // 3 MiB, so the send is not finished when the pause check first turns true.
        var content = new byte[3 * 1024 * 1024];
        var path = WriteFile(sender.Root, "movie.bin", content);
        using var cts = new CancellationTokenSource();
        // Pauses after the first chunk, then cancels while paused, as Pause then Cancel do.
        var progress = new Recorder(r => { if (r.State == TransferState.Paused) cts.Cancel(); });
        // The pause check turns true once any Transferring report exists, and the Paused report
        // that follows cancels the token from inside Report. ThrowsAnyAsync accepts any
        // OperationCanceledException subtype, such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sender.Client.SendFilesAsync(receiver.AsTarget(), sender.Name,
            [new SendItemInput { FullPath = path, RelativePath = "movie.bin", FileSize = content.Length }],
            progress, () => progress.Reports.Any(r => r.State == TransferState.Transferring), cts.Token));

        // The receiver's Cancelled event is awaited before its download folder is checked, so the
        // check runs after the receiver has handled the cancel.
        await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(Directory.GetFiles(receiver.DownloadDirectory, "*", SearchOption.AllDirectories));
        var record = Assert.Single(await sender.Db.GetTransferHistoryAsync());
        // After cancelling, the sender's row stays resumable, while the receiver's row records the
        // transfer as Cancelled.
        Assert.True(record.CanResume);
        Assert.Equal(TransferState.Cancelled, Assert.Single(await receiver.Db.GetTransferHistoryAsync()).Status);
    }
}
