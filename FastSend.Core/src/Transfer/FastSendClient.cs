/*
 * Sends to peer devices over HTTPS with mutual TLS. Each operation builds a short-lived HttpClient
 * whose handler presents this device's identity certificate and checks the peer's certificate
 * fingerprint. Probing reads a device's info and ties it to its TLS certificate, and pairing posts
 * a QR token and stores the peer as trusted. Text sending posts one prepare request. File sending
 * hashes the files, prepares a session, may poll until the receiver accepts, uploads 1 MiB chunks
 * with per-chunk hashes and then asks the receiver to complete. Send history goes to
 * FastSendDatabase, and status rows are updated as each stage fails, is rejected or is cancelled.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using FastSend.Core.Data;
using FastSend.Core.Models;
using FastSend.Core.Security;

namespace FastSend.Core.Transfer;

public sealed class FastSendClient
{
    /// <summary>
    /// Supplies the client certificate presented in every TLS handshake and the device ID and
    /// fingerprint sent in pairing and prepare requests.
    /// </summary>
    private readonly DeviceIdentityService _identity;
    /// <summary>
    /// Holds paired device rows and the send-side transfer history written by the pairing and send
    /// methods.
    /// </summary>
    private readonly FastSendDatabase _db;
    /// <summary>
    /// Total time WaitForAcceptanceAsync keeps polling a receiver that has not answered, which is
    /// 150 seconds.
    /// </summary>
    private static readonly TimeSpan AcceptanceWaitLimit = TimeSpan.FromMinutes(2.5);

    public FastSendClient(DeviceIdentityService identity, FastSendDatabase db)
    {
        _identity = identity;
        _db = db;
    }

    /// <summary>
    /// Builds a client pinned to one peer. An empty expectedFingerprint means there is no known
    /// pin, so the peer certificate is validated against its own observed fingerprint and the
    /// caller judges it through observedFingerprint. The handler is owned by the returned client,
    /// so disposing the client closes its connections.
    /// </summary>
    private HttpClient CreatePinnedHttpClient(string expectedFingerprint, Action<string>? observedFingerprint = null)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                // The identity certificate proves to the receiver which device is sending.
                LocalCertificateSelectionCallback = (_, _, _, _, _) => _identity.Certificate,
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // A peer without a certificate is rejected before any fingerprint is computed.
                    if (cert is null) return false;
                    var c = cert as X509Certificate2 ?? new X509Certificate2(cert);
                    var observed = DeviceIdentityService.ComputeCertificateFingerprint(c);
                    // Reported before the pin check, so the caller learns the fingerprint even
                    // when validation then fails and the request throws.
                    observedFingerprint?.Invoke(observed);
                    return !string.IsNullOrEmpty(expectedFingerprint)
                        ? DeviceIdentityService.ValidatePeerCertificate(c, expectedFingerprint)
                        : DeviceIdentityService.ValidatePeerCertificate(c, observed);
                }
            }
        };
        // The 10-minute timeout applies to each request, such as one chunk upload or one status
        // poll. When it expires, HttpClient throws an OperationCanceledException that is not tied
        // to the caller's token.
        return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Reads a device's self-description and returns it with the fingerprint actually seen in TLS.
    /// With no expected fingerprint, the returned value is what can be passed as
    /// expectedFingerprint on later calls.
    /// </summary>
    public async Task<(DeviceInfoResponse Info, string AuthenticatedFingerprint)> ProbeDeviceAsync(
        string ip, int port, string? expectedFingerprint = null, CancellationToken ct = default)
    {
        // Filled by the validation callback during the handshake that GetFromJsonAsync triggers,
        // before the comparison below reads it.
        var observed = string.Empty;
        using var client = CreatePinnedHttpClient(expectedFingerprint ?? string.Empty, fp => observed = fp);
        var info = await client.GetFromJsonAsync<DeviceInfoResponse>($"https://{ip}:{port}/api/v1/info", ct)
            ?? throw new InvalidOperationException("Empty response from device.");
        // The device's claimed fingerprint must equal its TLS certificate's, ignoring case;
        // otherwise the JSON and the certificate describe different identities.
        if (!string.Equals(info.Fingerprint, observed, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("ERR_IDENTITY_MISMATCH: Reported fingerprint does not match TLS certificate.");
        return (info, observed);
    }

    /// <summary>
    /// Pairs using the values from the receiver's QR code: its fingerprint pins the TLS connection
    /// and its token authorises the request. A non-success status throws with the receiver's error
    /// code or ERR_AUTH_FAILED, and nothing is stored.
    /// </summary>
    public async Task<DeviceRecord> PairWithQrPayloadAsync(QrPairingPayload payload, string localDeviceName, CancellationToken ct = default)
    {
        using var client = CreatePinnedHttpClient(payload.Fingerprint);
        var request = new PairRequest
        {
            Protocol = "FSP/1.0",
            DeviceId = _identity.DeviceId,
            DeviceName = localDeviceName,
            Platform = "windows",
            Fingerprint = _identity.Fingerprint,
            Token = payload.Token
        };

        var response = await client.PostAsJsonAsync($"https://{payload.Ip}:{payload.Port}/api/v1/pair/request", request, ct);
        if (!response.IsSuccessStatusCode) throw await ToErrorAsync(response, "ERR_AUTH_FAILED", ct);
        var pair = await response.Content.ReadFromJsonAsync<PairResponse>(ct)
            ?? throw new InvalidOperationException("Invalid pairing response.");
        // One timestamp is used for paired, last seen and last connected, so a fresh pairing shows
        // all three equal.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The peer's fingerprint is stored lower-cased, whatever case it used in its reply.
        var record = new DeviceRecord
        {
            Id = pair.DeviceId,
            DeviceName = pair.DeviceName,
            Platform = pair.Platform,
            Fingerprint = pair.Fingerprint.ToLowerInvariant(),
            IsTrusted = true,
            PairedAt = now,
            LastSeenAt = now,
            LastConnectedAt = now
        };
        // Written only after the receiver accepted the pairing and returned a readable reply.
        await _db.UpsertDeviceAsync(record);
        return record;
    }

    /// <summary>
    /// Sends text inline in the prepare request with zero files and zero bytes, so no chunk upload
    /// follows. Failures throw before any history row exists. Any status other than awaiting or
    /// rejected is written straight away as a completed transfer.
    /// </summary>
    public async Task SendTextAsync(DiscoveredDevice target, string localDeviceName, string text, CancellationToken ct = default)
    {
        using var client = CreatePinnedHttpClient(target.Fingerprint);
        // A new ID per call, so sending the same text again creates a separate transfer.
        var transferId = Guid.NewGuid().ToString();
        var request = new TransferPrepareRequest
        {
            Protocol = "FSP/1.0",
            TransferId = transferId,
            SenderDeviceId = _identity.DeviceId,
            SenderName = localDeviceName,
            SenderPlatform = "windows",
            SenderFingerprint = _identity.Fingerprint,
            TransferType = "text",
            TotalFiles = 0,
            TotalBytes = 0,
            TextPayload = text,
            Files = new()
        };

        var baseUrl = $"https://{target.IpAddress}:{target.Port}";
        var response = await client.PostAsJsonAsync($"{baseUrl}/api/v1/transfer/prepare", request, ct);
        if (!response.IsSuccessStatusCode) throw await ToErrorAsync(response, "ERR_TRANSFER_FAILED", ct);
        var prepare = await response.Content.ReadFromJsonAsync<TransferPrepareResponse>(ct);
        // While awaiting, polling blocks until acceptance or throws on rejection, timeout or
        // cancellation. An immediate rejected status throws without waiting.
        if (prepare?.Status == "awaiting") await WaitForAcceptanceAsync(client, baseUrl, transferId, prepare.PollIntervalMs, ct);
        else if (prepare?.Status == "rejected") throw new InvalidOperationException("ERR_TRANSFER_REJECTED: Recipient declined the text.");

        await _db.InsertTransferAsync(new TransferRecord
        {
            Id = transferId,
            Direction = "send",
            SenderDeviceId = _identity.DeviceId,
            ReceiverDeviceId = target.DeviceId,
            PeerName = target.DeviceName,
            PeerIp = target.IpAddress,
            PeerPort = target.Port,
            PeerFingerprint = target.Fingerprint,
            Status = TransferState.Completed,
            TransferType = "text",
            TextPayload = text,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }, Array.Empty<TransferFileRecord>());
    }

    /// <summary>
    /// Uploads files to a pinned peer, reporting progress and checking a pause flag between chunks.
    /// When both resumeTransferId and existingSessionToken are given, prepare and its database rows
    /// are skipped and the stored token is reused. With only resumeTransferId, the transfer is
    /// prepared again under that ID. Either way, a resume asks the receiver which chunks it already
    /// verified and skips them.
    /// </summary>
    public async Task SendFilesAsync(
        DiscoveredDevice target,
        string localDeviceName,
        IReadOnlyList<SendItemInput> items,
        IProgress<TransferProgressReport> progress,
        Func<bool> isPaused,
        CancellationToken ct,
        string? resumeTransferId = null,
        string? existingSessionToken = null)
    {
        using var client = CreatePinnedHttpClient(target.Fingerprint);
        // Reusing the ID on resume lets the chunk, resume and complete URLs address the receiver's
        // existing session.
        var transferId = resumeTransferId ?? Guid.NewGuid().ToString();
        var descriptors = new List<TransferFileDescriptor>(items.Count);
        var fileMap = new Dictionary<string, SendItemInput>();
        long totalBytes = 0;

        // Builds one descriptor per input in input order, which is also the upload order below.
        foreach (var item in items)
        {
            var info = new FileInfo(item.FullPath);
            if (!info.Exists)
                throw new FileNotFoundException($"ERR_FILE_UNAVAILABLE: {item.FullPath}");
            // Every file is hashed in full before anything is sent, so large selections delay the
            // Preparing (connecting) report. A missing file throws before any row or request.
            var sha = await DeviceIdentityService.ComputeFileSha256Async(item.FullPath, ct);
            // File IDs are new on every call; a resume swaps in the receiver's IDs below.
            var id = Guid.NewGuid().ToString();
            // Backslashes become forward slashes, so docs\a.txt is sent as docs/a.txt; the folder
            // test below relies on this. ChunkSize matches the 1 MiB upload buffer, so a chunk
            // always fits in it.
            descriptors.Add(new TransferFileDescriptor
            {
                FileId = id,
                FileName = info.Name,
                RelativePath = item.RelativePath.Replace('\\', '/'),
                FileSize = info.Length,
                MimeType = item.MimeType,
                Sha256 = sha,
                ChunkSize = 1048576
            });
            // Maps the descriptor ID back to its source path; resume matching later adds receiver
            // IDs that point at the same entry.
            fileMap[id] = item;
            totalBytes += info.Length;
        }

        // TotalBytes is the sum of lengths read before hashing, and chunking later uses these
        // recorded lengths rather than re-reading the files.
        progress.Report(new TransferProgressReport { TransferId = transferId, State = TransferState.Preparing, TotalFiles = descriptors.Count, TotalBytes = totalBytes });

        string sessionToken;
        // Both values are needed to skip prepare; a resume with no stored token falls into the
        // fresh prepare below under the same transfer ID.
        if (resumeTransferId != null && existingSessionToken != null)
        {
            // Resuming — skip fresh prepare, reuse existing session
            sessionToken = existingSessionToken;
        }
        else
        {
        // The transfer counts as a folder when any relative path contains a slash, such as
        // photos/a.jpg; names like a.jpg alone give files.
        var prepareRequest = new TransferPrepareRequest
        {
            Protocol = "FSP/1.0",
            TransferId = transferId,
            SenderDeviceId = _identity.DeviceId,
            SenderName = localDeviceName,
            SenderPlatform = "windows",
            SenderFingerprint = _identity.Fingerprint,
            TransferType = descriptors.Any(d => d.RelativePath.Contains('/')) ? "folder" : "files",
            TotalFiles = descriptors.Count,
            TotalBytes = totalBytes,
            Files = descriptors
        };

        // The history row and one Pending row per file are written before the prepare request, so
        // every failure, rejection or cancellation below has a row whose status it can update.
        await _db.InsertTransferAsync(new TransferRecord
        {
            Id = transferId,
            Direction = "send",
            SenderDeviceId = _identity.DeviceId,
            ReceiverDeviceId = target.DeviceId,
            PeerName = target.DeviceName,
            PeerIp = target.IpAddress,
            PeerPort = target.Port,
            PeerFingerprint = target.Fingerprint,
            Status = TransferState.AwaitingAcceptance,
            TransferType = prepareRequest.TransferType,
            TotalFiles = descriptors.Count,
            TotalBytes = totalBytes,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }, descriptors.Select(d => new TransferFileRecord
        {
            Id = d.FileId,
            TransferId = transferId,
            FileName = d.FileName,
            RelativePath = d.RelativePath,
            LocalPath = fileMap[d.FileId].FullPath,
            FileSize = d.FileSize,
            MimeType = d.MimeType,
            Sha256 = d.Sha256,
            Status = TransferState.Pending,
            ChunkSize = d.ChunkSize
        }));

        TransferPrepareResponse prepare;
        try
        {
            var prepareResponse = await client.PostAsJsonAsync($"https://{target.IpAddress}:{target.Port}/api/v1/transfer/prepare", prepareRequest, ct);
            if (!prepareResponse.IsSuccessStatusCode) throw await ToErrorAsync(prepareResponse, "ERR_TRANSFER_FAILED", ct);
            prepare = await prepareResponse.Content.ReadFromJsonAsync<TransferPrepareResponse>(ct)
                ?? throw new InvalidOperationException("Invalid prepare response.");
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Any error while ct is not cancelled is recorded as a failure, including an
            // HttpClient timeout, which surfaces as an OperationCanceledException. Only a
            // cancellation of ct reaches the Cancelled branch below.
            await _db.UpdateTransferStatusAsync(transferId, TransferState.Failed, 0, "ERR_TRANSFER_FAILED");
            throw;
        }
        catch (OperationCanceledException)
        {
            await _db.UpdateTransferStatusAsync(transferId, TransferState.Cancelled, 0, "ERR_TRANSFER_INTERRUPTED");
            throw;
        }

        // An immediate rejection is recorded before throwing, so the history shows Rejected rather
        // than AwaitingAcceptance.
        if (prepare.Status == "rejected")
        {
            await _db.UpdateTransferStatusAsync(transferId, TransferState.Rejected, 0, "ERR_TRANSFER_REJECTED");
            throw new InvalidOperationException("ERR_TRANSFER_REJECTED: Recipient declined the transfer.");
        }

        // An accepted prepare carries the token directly; when the status is awaiting, this value
        // is replaced by the token returned once the receiver accepts.
        sessionToken = prepare.SessionToken ?? string.Empty;

        // Each polling exception maps to a status. A declined, cancelled or failed receiver
        // arrives as InvalidOperationException and is recorded as Rejected, and the 150-second
        // limit is recorded as a timeout failure. HTTP errors become failures, and any
        // OperationCanceledException, an HttpClient timeout included, becomes Cancelled.
        if (prepare.Status == "awaiting")
        {
            progress.Report(new TransferProgressReport { TransferId = transferId, State = TransferState.WaitingForApproval, TotalFiles = descriptors.Count, TotalBytes = totalBytes });
            try
            {
                sessionToken = await WaitForAcceptanceAsync(client, $"https://{target.IpAddress}:{target.Port}", transferId, prepare.PollIntervalMs, ct);
            }
            catch (InvalidOperationException)
            {
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Rejected, 0, "ERR_TRANSFER_REJECTED");
                throw;
            }
            catch (TimeoutException)
            {
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Failed, 0, "ERR_TIMEOUT");
                throw;
            }
            catch (HttpRequestException)
            {
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Failed, 0, "ERR_TRANSFER_FAILED");
                throw;
            }
            catch (OperationCanceledException)
            {
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Cancelled, 0, "ERR_TRANSFER_INTERRUPTED");
                throw;
            }
        }

        } // end fresh prepare block

        // Keyed by receiver file ID; a file with no entry sends every chunk.
        var verifiedChunksPerFile = new Dictionary<string, HashSet<int>>(); // populated from resume query
        // Runs whenever a transfer ID is resumed, even after a fresh prepare. A non-success reply
        // leaves the skip sets empty, so every chunk is sent again.
        if (resumeTransferId != null)
        {
            // Query resume state and build skip sets
            var resumeUrl = $"https://{target.IpAddress}:{target.Port}/api/v1/transfer/{transferId}/resume";
            using var resumeReq = new HttpRequestMessage(HttpMethod.Get, resumeUrl);
            resumeReq.Headers.Add("X-FastSend-Token", sessionToken);
            var resumeResp = await client.SendAsync(resumeReq, ct);
            if (resumeResp.IsSuccessStatusCode)
            {
                var resumeInfo = await resumeResp.Content.ReadFromJsonAsync<ResumeQueryResponse>(ct);
                if (resumeInfo != null)
                    foreach (var f in resumeInfo.Files)
                    {
                        // A file can match by receiver file ID or by content hash (one not yet
                        // matched). When matched, its size and hash must be unchanged since the
                        // pause, otherwise the resume is refused. It then takes the receiver's ID.
                        var match = descriptors.FirstOrDefault(d => d.FileId == f.FileId)
                            ?? descriptors.FirstOrDefault(d => d.Sha256 == f.Sha256 && resumeInfo.Files.All(r => r.FileId != d.FileId));
                        // Once matched, a descriptor carries the receiver ID, so the All test
                        // above excludes it from later hash matches. Two local files with the same
                        // hash therefore pair with two different receiver entries.
                        if (match != null)
                        {
                            if (match.FileSize != f.FileSize || match.Sha256 != f.Sha256)
                                throw new InvalidOperationException("ERR_SOURCE_CHANGED: Source file changed since pause.");
                            // The source is registered under the new ID before the descriptor
                            // switches to it, so the upload loop's lookup by descriptor ID still
                            // finds the path.
                            fileMap[f.FileId] = fileMap[match.FileId];
                            match.FileId = f.FileId;
                        }

                        // Recorded even for an unmatched receiver file; such a set is never read,
                        // because no descriptor carries that ID.
                        verifiedChunksPerFile[f.FileId] = f.VerifiedChunks.ToHashSet();
                    }
            }
        }

        // Started after preparation and waiting, so speed covers only the upload phase.
        var chunkTimer = Stopwatch.StartNew();
        long transferred = 0;
        var completedFiles = 0;
        // One 1 MiB buffer is reused for every chunk, and each PUT's response is awaited before
        // the next read overwrites it.
        var buffer = new byte[1048576];

        try
        {
            foreach (var descriptor in descriptors)
            {
                var source = fileMap[descriptor.FileId];
                // A file with no resume entry gets an empty set and sends every chunk.
                verifiedChunksPerFile.TryGetValue(descriptor.FileId, out var skipSet);
                skipSet ??= [];
                // Opened per file and disposed at the end of its iteration, and FileShare.Read
                // lets other readers open it meanwhile. A file deleted since hashing throws here,
                // and the transfer ends as Failed.
                await using var stream = new FileStream(source.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true);
                long offset = 0;
                var chunkIndex = 0;
                // Bounded by the size recorded at hashing, not the current length, so bytes
                // appended since then are not sent. A zero-length file sends no chunk and only
                // counts as completed.
                while (offset < descriptor.FileSize)
                {
                    ct.ThrowIfCancellationRequested();
                    // While paused, the loop reports Paused every 250 ms without advancing. A
                    // cancel during the delay throws and takes the cancel path.
                    if (isPaused())
                    {
                        progress.Report(new TransferProgressReport { TransferId = transferId, State = TransferState.Paused, CurrentFileName = descriptor.FileName, CompletedFiles = completedFiles, TotalFiles = descriptors.Count, TransferredBytes = transferred, TotalBytes = totalBytes });
                        await Task.Delay(250, ct);
                        continue;
                    }

                    // The last chunk is the remainder. For example, a 2,621,440-byte file gives
                    // chunks 0 and 1 of 1,048,576 bytes and chunk 2 of 524,288 bytes.
                    var chunkSize = (int)Math.Min(descriptor.ChunkSize, descriptor.FileSize - offset);
                    // A verified chunk is skipped by seeking past it. Its bytes still count toward
                    // transferred, so progress starts at what the receiver already holds.
                    if (skipSet.Contains(chunkIndex))
                    {
                        stream.Seek(offset + chunkSize, SeekOrigin.Begin); // skip an already verified chunk
                        offset += chunkSize;
                        transferred += chunkSize;
                        chunkIndex++;
                        continue;
                    }

                    var read = 0;
                    // ReadAsync may return fewer bytes than asked, so reading repeats until the
                    // chunk is full or the file ends.
                    while (read < chunkSize)
                    {
                        var bytesRead = await stream.ReadAsync(buffer.AsMemory(read, chunkSize - read), ct);
                        if (bytesRead == 0) break;
                        read += bytesRead;
                    }

                    // A file that shrank after hashing ends the transfer as Failed with this
                    // message.
                    if (read < chunkSize)
                        throw new InvalidOperationException($"ERR_SOURCE_CHANGED: {descriptor.FileName} became shorter while it was being sent.");

                    var chunk = buffer.AsMemory(0, read);
                    // Because every earlier chunk is full-sized, the offset header always equals
                    // the URL's chunk index times 1,048,576; for example, chunk 2 has offset
                    // 2,097,152.
                    var chunkHash = DeviceIdentityService.ComputeBytesSha256(chunk.Span);
                    using var request = new HttpRequestMessage(HttpMethod.Put, $"https://{target.IpAddress}:{target.Port}/api/v1/transfer/{transferId}/files/{descriptor.FileId}/chunks/{chunkIndex}");
                    request.Headers.Add("X-FastSend-Token", sessionToken);
                    request.Headers.Add("X-Chunk-Offset", offset.ToString());
                    request.Headers.Add("X-Chunk-Size", read.ToString());
                    request.Headers.Add("X-Chunk-SHA256", chunkHash);
                    // The content wraps the shared buffer without copying, which is why the
                    // response must be awaited before the next read.
                    request.Content = new ReadOnlyMemoryContent(chunk);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    var chunkResponse = await client.SendAsync(request, ct);
                    // A refused chunk raises the receiver's code or ERR_TRANSFER_INTERRUPTED and
                    // ends in the Failed handler.
                    if (!chunkResponse.IsSuccessStatusCode) throw await ToErrorAsync(chunkResponse, "ERR_TRANSFER_INTERRUPTED", ct);

                    offset += read;
                    transferred += read;
                    chunkIndex++;
                    // Elapsed is floored at 0.1 s. For example, 10 MiB after 2 s gives 5 MiB/s,
                    // and with 40 MiB left the ETA is 8 s.
                    var elapsed = Math.Max(0.1, chunkTimer.Elapsed.TotalSeconds);
                    var speed = transferred / elapsed;
                    TimeSpan? eta = speed > 0 ? TimeSpan.FromSeconds((totalBytes - transferred) / speed) : null;
                    progress.Report(new TransferProgressReport
                    {
                        TransferId = transferId,
                        State = TransferState.Transferring,
                        CurrentFileName = descriptor.FileName,
                        CompletedFiles = completedFiles,
                        TotalFiles = descriptors.Count,
                        TransferredBytes = transferred,
                        TotalBytes = totalBytes,
                        BytesPerSecond = speed,
                        EstimatedRemaining = eta
                    });
                }
                // Counted after the file's last chunk, so reports during a file show only the
                // files finished before it.
                completedFiles++;
            }

            // The Verifying and Completed reports give TransferredBytes as totalBytes.
            progress.Report(new TransferProgressReport { TransferId = transferId, State = TransferState.Verifying, CompletedFiles = completedFiles, TotalFiles = descriptors.Count, TransferredBytes = totalBytes, TotalBytes = totalBytes });
            using var completeRequest = new HttpRequestMessage(HttpMethod.Post, $"https://{target.IpAddress}:{target.Port}/api/v1/transfer/{transferId}/complete");
            completeRequest.Headers.Add("X-FastSend-Token", sessionToken);
            var complete = await client.SendAsync(completeRequest, ct);
            // A failed complete call throws with the receiver's code or ERR_CHECKSUM_MISMATCH, and
            // the Failed handler below updates the row.
            if (!complete.IsSuccessStatusCode) throw await ToErrorAsync(complete, "ERR_CHECKSUM_MISMATCH", ct);
            // The row becomes Completed, with the full byte count, only after the receiver
            // accepted the complete call.
            await _db.UpdateTransferStatusAsync(transferId, TransferState.Completed, totalBytes);
            progress.Report(new TransferProgressReport { TransferId = transferId, State = TransferState.Completed, CompletedFiles = completedFiles, TotalFiles = descriptors.Count, TransferredBytes = totalBytes, TotalBytes = totalBytes });
        }
        // A request timeout is not a cancel: it falls to the failure below.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Tells the receiver the transfer is cancelled, using CancellationToken.None because
            // ct is already cancelled. Any error is ignored so the local status is still written.
            try
            {
                using var cancel = new HttpRequestMessage(HttpMethod.Post, $"https://{target.IpAddress}:{target.Port}/api/v1/transfer/{transferId}/cancel");
                cancel.Headers.Add("X-FastSend-Token", sessionToken);
                await client.SendAsync(cancel, CancellationToken.None);
            }
            catch { }
            // Stores the bytes counted so far, skipped chunks included.
            await _db.UpdateTransferStatusAsync(transferId, TransferState.Cancelled, transferred, "ERR_TRANSFER_INTERRUPTED");
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, including a source change, an HTTP error or an HttpClient
            // timeout, marks the row Failed and sends a final Failed report carrying the message.
            await _db.UpdateTransferStatusAsync(transferId, TransferState.Failed, transferred, "ERR_TRANSFER_INTERRUPTED");
            progress.Report(new TransferProgressReport { TransferId = transferId, State = TransferState.Failed, TransferredBytes = transferred, TotalBytes = totalBytes, ErrorMessage = ex.Message });
            throw;
        }
    }

    /// <summary>
    /// Builds, but does not throw, an exception from a failed response, preferring the receiver's
    /// JSON error code and message. A missing body, a body that is not JSON or an empty code falls
    /// back to the given code with the HTTP status, for example ERR_TRANSFER_FAILED: HTTP 404 Not
    /// Found.
    /// </summary>
    private static async Task<Exception> ToErrorAsync(HttpResponseMessage response, string fallbackCode, CancellationToken ct)
    {
        try
        {
            // A parse failure is swallowed unless ct was cancelled, in which case the cancellation
            // propagates instead of a fallback error.
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(ct);
            if (error?.Error.Code is { Length: > 0 } code) return new InvalidOperationException($"{code}: {error.Error.Message}");
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        return new InvalidOperationException($"{fallbackCode}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
    }

    /// <summary>
    /// Polls the status endpoint until the receiver decides, then returns its session token, or an
    /// empty string if none was sent. Any other status, or a null response, keeps the loop going.
    /// </summary>
    private static async Task<string> WaitForAcceptanceAsync(HttpClient client, string baseUrl, string transferId, int pollIntervalMs, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + AcceptanceWaitLimit;
        // The receiver's interval is clamped to 250–5000 ms; for example, 100 becomes 250, 10000
        // becomes 5000 and 1000 stays.
        var delay = Math.Clamp(pollIntervalMs, 250, 5000);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The deadline is checked before each delay, so the final poll can begin up to one
            // interval after 150 seconds have passed.
            if (DateTimeOffset.UtcNow > deadline)
                throw new TimeoutException("ERR_TIMEOUT: The receiver did not respond to the request in time.");
            // Waiting first means the earliest poll comes one interval after the prepare answer.
            await Task.Delay(delay, ct);
            var status = await client.GetFromJsonAsync<TransferStatusResponse>($"{baseUrl}/api/v1/transfer/{transferId}/status", ct);
            var state = status?.Status;
            // A completed status returns the token just as accepted does.
            if (state == "accepted" || state == "completed") return status!.SessionToken ?? string.Empty;
            // All three end states share one rejection error, which SendFilesAsync records as
            // Rejected.
            if (state == "rejected" || state == "cancelled" || state == "failed")
                throw new InvalidOperationException("ERR_TRANSFER_REJECTED: The receiver declined the request.");
        }
    }
}
