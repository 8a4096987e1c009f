/*
 * Hosts an HTTPS endpoint on Kestrel that receives pairing requests, text messages and chunked
 * file uploads from other devices. A sender first calls prepare, which checks the manifest,
 * resolves destination and partial paths, records the transfer in the database, and then either
 * accepts at once or raises an approval event. The sender then polls status until it gets a
 * session token, PUTs chunks into the partial files, and may query resume data, pause or cancel.
 * Finally it calls complete, which hashes each partial file and moves it into place. All endpoints
 * share the in-memory _sessions map keyed by transfer ID and report to the host through events.
 * Nothing is reachable until StartAsync succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;
using FastSend.Core.Data;
using FastSend.Core.Models;
using FastSend.Core.Security;

namespace FastSend.Core.Networking
{
    /// <summary>
    /// One instance outlives restarts: StartAsync and StopAsync replace only the web host, so
    /// _sessions and event subscribers carry over from one run to the next.
    /// </summary>
    public sealed class FastSendServer : IAsyncDisposable
    {
        /// <summary>
        /// How long the background approval wait lasts before a missing user decision is turned
        /// into a rejection with the Rename policy.
        /// </summary>
        public static readonly TimeSpan ApprovalTimeout = TimeSpan.FromMinutes(2);

        private readonly DeviceIdentityService _identity;
        private readonly FastSendDatabase _db;
        private readonly ILogger<FastSendServer> _logger;
        private WebApplication? _app;
        /// <summary>
        /// Sessions are keyed by the sender-chosen transfer ID. Prepare adds entries and this class
        /// never removes them, so a finished transfer ID stays known and a later prepare reusing it
        /// is refused as a duplicate.
        /// </summary>
        private readonly ConcurrentDictionary<string, IncomingTransferSession> _sessions = new();

        public bool IsRunning { get; private set; }
        /// <summary>
        /// Set only after a successful start and reported by the /info endpoint; StopAsync does not
        /// reset it.
        /// </summary>
        public int ActivePort { get; private set; }
        /// <summary>
        /// Holds the message of the last failed start and is cleared at the beginning of each
        /// StartAsync.
        /// </summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Raised on the prepare request's thread. A subscriber must eventually set the request's
        /// Decision, or the approval timeout rejects the transfer. With no subscriber at all,
        /// prepare rejects immediately.
        /// </summary>
        public event Action<IncomingTransferApprovalRequest>? TransferApprovalRequested;
        /// <summary>
        /// Raised only when a text transfer is accepted, either by auto-accept or after approval.
        /// </summary>
        public event Action<IncomingTextReceivedEventArgs>? TextReceived;
        /// <summary>
        /// Raised after each stored chunk, at verification start, on completion, and through
        /// RaiseProgress on failure or cancel.
        /// </summary>
        public event Action<IncomingTransferProgressEventArgs>? TransferProgressChanged;
        /// <summary>
        /// Raised after the paired device has been written to the database.
        /// </summary>
        public event Action<DeviceRecord>? DevicePaired;

        public FastSendServer(DeviceIdentityService identity, FastSendDatabase db, ILogger<FastSendServer> logger)
        {
            _identity = identity;
            _db = db;
            _logger = logger;
        }

        /// <summary>
        /// Always stops any running host first, so a second call restarts on the new port. On
        /// failure it records LastError and rethrows to the caller.
        /// </summary>
        public async Task StartAsync(int port)
        {
            await StopAsync();
            LastError = null;

            try
            {
                var builder = WebApplication.CreateBuilder();
                // The host's default logging providers are removed; this class reports only
                // through the injected _logger.
                builder.Logging.ClearProviders();
                
                builder.WebHost.ConfigureKestrel(options =>
                {
                    // 4 MiB plus 64 KiB is 4,259,840 bytes. That leaves room above the largest
                    // chunk the upload endpoint accepts, and the limit applies to every endpoint,
                    // including JSON request bodies.
                    options.Limits.MaxRequestBodySize = (4L * 1024 * 1024) + 65536;
                    // IPAddress.Any binds every IPv4 interface on the given port.
                    options.Listen(IPAddress.Any, port, listenOptions =>
                    {
                        // The server presents the device identity certificate, whose fingerprint
                        // is the one /info and pairing report to peers.
                        listenOptions.UseHttps(_identity.Certificate, httpsOptions =>
                        {
                            httpsOptions.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                            // Senders present their self-signed identity certificate; prepare matches it to the fingerprint they report.
                            httpsOptions.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                            // No certificate check happens at the handshake, so connections with
                            // no client certificate or an unmatched one still reach every
                            // endpoint. Only prepare's auto-accept decision looks at the
                            // certificate.
                            httpsOptions.AllowAnyClientCertificate();
                        });
                    });
                });

                var app = builder.Build();
                // Routes must be mapped before the host starts; Kestrel does not pick up routes
                // added later.
                MapEndpoints(app);
                
                // Kept before starting, so a failed start is still disposed by StopAsync.
                _app = app;
                await app.StartAsync();
                
                // These are set only after StartAsync returns; if it throws, the catch leaves
                // IsRunning false.
                ActivePort = port;
                IsRunning = true;
                _logger.LogInformation("FastSend TLS server listening on port {Port}", port);
            }
            catch (Exception ex)
            {
                // The exception is recorded and logged, then rethrown so the caller sees the
                // failure too. _app is already kept, so the next StopAsync still disposes it.
                LastError = ex.Message;
                IsRunning = false;
                _logger.LogError(ex, "Failed to start FastSend server on port {Port}", port);
                throw;
            }
        }

        /// <summary>
        /// Can be called repeatedly and with no host present. Stop and dispose errors are swallowed
        /// so restart and DisposeAsync always reach the point where _app is cleared.
        /// </summary>
        public async Task StopAsync()
        {
            if (_app != null)
            {
                try { await _app.StopAsync(); } catch { }
                try { await _app.DisposeAsync(); } catch { }
                _app = null;
            }
            IsRunning = false;
        }

        /// <summary>
        /// Every handler closes over this instance and shares _sessions, _db and the events. The
        /// expected order for a file transfer is prepare, then status polling, then chunk uploads
        /// with optional resume, pause or cancel, then complete.
        /// </summary>
        private void MapEndpoints(WebApplication app)
        {
            // 1. Device Info
            app.MapGet("/api/v1/info", async () =>
            {
                // This endpoint needs no authentication. Settings are read on every call, so a
                // changed device name shows up without a restart.
                var settings = await _db.GetSettingsAsync();
                return Results.Ok(new DeviceInfoResponse
                {
                    Protocol = "FSP/1.0",
                    DeviceId = _identity.DeviceId,
                    DeviceName = settings.DeviceName,
                    Platform = "windows",
                    Port = ActivePort,
                    Fingerprint = _identity.Fingerprint
                });
            });

            // 2. Pairing Request
            app.MapPost("/api/v1/pair/request", async (PairRequest req) =>
            {
                // The protocol must match exactly; any other string gets a 426 before the token is
                // touched.
                if (req.Protocol != "FSP/1.0")
                {
                    return ErrorResult(StatusCodes.Status426UpgradeRequired, "ERR_UNSUPPORTED_VERSION", "Unsupported Protocol", "Protocol version mismatch.", "Update FastSend on both devices.", false);
                }

                // Validate token
                string tokenHash = DeviceIdentityService.ComputeStringSha256(req.Token);
                // The token is looked up by its SHA-256, never in plain form. A false result,
                // whether for an unknown, used or expired token, is answered with 410, and a
                // consumed token cannot pair a second device.
                bool consumed = await _db.ConsumePairingTokenAsync(tokenHash);
                if (!consumed)
                {
                    return ErrorResult(StatusCodes.Status410Gone, "ERR_EXPIRED_PAIRING", "Pairing Expired", "This QR code or pairing token has expired or was already used.", "Generate a new QR code and try again.", false);
                }

                // Store pairing mapping
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The record takes the peer's self-reported fingerprint, lowercased to match the
                // form used in sessions and transfer records, and marks the device trusted. All
                // three timestamps share the same value.
                var dev = new DeviceRecord
                {
                    Id = req.DeviceId,
                    DeviceName = req.DeviceName,
                    Platform = req.Platform,
                    Fingerprint = req.Fingerprint.ToLowerInvariant(),
                    IsTrusted = true,
                    PairedAt = now,
                    LastSeenAt = now,
                    LastConnectedAt = now
                };
                await _db.UpsertDeviceAsync(dev);
                // The event fires only after the database write, so a handler that reads the
                // device back will find it.
                DevicePaired?.Invoke(dev);

                var settings = await _db.GetSettingsAsync();
                return Results.Ok(new PairResponse
                {
                    Protocol = "FSP/1.0",
                    Status = "paired",
                    DeviceId = _identity.DeviceId,
                    DeviceName = settings.DeviceName,
                    Platform = "windows",
                    Fingerprint = _identity.Fingerprint
                });
            });

            // 3. Transfer Prepare
            app.MapPost("/api/v1/transfer/prepare", async (HttpContext ctx, TransferPrepareRequest req) =>
            {
                // Checks run in this order: protocol, counts, transfer ID, payload shape, disk
                // space, then paths. Only after all of them pass is any session or per-file
                // directory created.
                if (req.Protocol != "FSP/1.0")
                {
                    return ErrorResult(StatusCodes.Status426UpgradeRequired, "ERR_UNSUPPORTED_VERSION", "Unsupported Version", "Incompatible FastSend protocol version.", "Update FastSend on both devices.", false);
                }

                // Both the claimed TotalFiles and the actual list are checked, because TotalFiles
                // is recomputed later only for file transfers.
                if (req.TotalFiles > 10000 || req.Files.Count > 10000)
                {
                    return ErrorResult(StatusCodes.Status413PayloadTooLarge, "ERR_PAYLOAD_TOO_LARGE", "Too Many Files", "Transfer exceeds maximum file count.", "Split into smaller batches.", false);
                }

                // The ID is capped at 64 characters. An ID already in _sessions, including one
                // from a finished transfer, gets 409.
                if (string.IsNullOrWhiteSpace(req.TransferId) || req.TransferId.Length > 64 || _sessions.ContainsKey(req.TransferId))
                {
                    return ErrorResult(StatusCodes.Status409Conflict, "ERR_INVALID_REQUEST", "Invalid Transfer", "Missing or duplicate transfer ID.", "Start a new transfer.", false);
                }

                if (req.TransferType == "text")
                {
                    // The length is counted in UTF-16 characters, not bytes. The Files list is not
                    // checked on this branch.
                    if (string.IsNullOrEmpty(req.TextPayload) || req.TextPayload.Length > 65536)
                    {
                        return ErrorResult(StatusCodes.Status413PayloadTooLarge, "ERR_PAYLOAD_TOO_LARGE", "Invalid Text", "Text messages must be between 1 and 65,536 characters.", "Shorten the message.", false);
                    }
                }
                else
                {
                    if (req.Files.Count == 0)
                    {
                        return ErrorResult(StatusCodes.Status400BadRequest, "ERR_INVALID_REQUEST", "Empty Transfer", "No files were included.", "Add files and try again.", false);
                    }

                    // The comparison is ordinal, so "a" and "A" count as different IDs and only
                    // exact repeats are refused.
                    var ids = new HashSet<string>(StringComparer.Ordinal);
                    long computedTotal = 0;
                    foreach (var file in req.Files)
                    {
                        // Zero-length files are allowed. Each file's ChunkSize must be from 1 byte
                        // up to 4 MiB, the same cap the upload endpoint applies to each chunk.
                        if (string.IsNullOrWhiteSpace(file.FileId) || !ids.Add(file.FileId) || file.FileSize < 0 || file.ChunkSize <= 0 || file.ChunkSize > 4 * 1024 * 1024)
                        {
                            return ErrorResult(StatusCodes.Status400BadRequest, "ERR_INVALID_REQUEST", "Invalid File List", "File descriptors are malformed.", "Update FastSend on the sending device.", false);
                        }
                        computedTotal += file.FileSize;
                    }
                    // The sender's totals are overwritten from the list. For example, files of 100
                    // and 250 bytes give TotalBytes 350 and TotalFiles 2, whatever the sender
                    // claimed.
                    req.TotalBytes = computedTotal;
                    req.TotalFiles = req.Files.Count;
                }

                // Check storage
                var settings = await _db.GetSettingsAsync();
                var destDir = settings.DownloadDirectory;
                // The folder is created before the space check, so GetFullPath and DriveInfo refer
                // to an existing location.
                Directory.CreateDirectory(destDir);

                // The check is skipped when TotalBytes is zero or less. That includes a text
                // transfer that sent no TotalBytes, since text keeps the sender's value.
                if (req.TotalBytes > 0)
                {
                    var driveRoot = Path.GetPathRoot(Path.GetFullPath(destDir));
                    // The reserve is 10 MiB, or 10,485,760 bytes. A 1 GiB transfer therefore needs
                    // at least 1,084,227,584 free bytes on the destination drive.
                    long reserve = 10L * 1048576;
                    if (!string.IsNullOrEmpty(driveRoot) && new DriveInfo(driveRoot).AvailableFreeSpace < (req.TotalBytes + reserve))
                    {
                        return ErrorResult(StatusCodes.Status507InsufficientStorage, "ERR_INSUFFICIENT_STORAGE", "Insufficient Storage", "Not enough free disk space in destination folder.", "Free up disk space or choose another folder.", false);
                    }
                }

                // Every path is checked before anything is registered, so one bad entry rejects
                // the whole transfer.
                foreach (var file in req.Files)
                {
                    try
                    {
                        PathSanitizer.SanitizeRelativePath(file.RelativePath);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // The sanitizer's own message is passed back to the sender as the error
                        // text.
                        return ErrorResult(StatusCodes.Status400BadRequest, "ERR_PATH_TRAVERSAL", "Unsafe File Path", ex.Message, "Ensure file names do not contain '..' or reserved characters.", false);
                    }
                }

                // Register session
                // Trusted only when this TLS connection's client certificate is the one the sender claims.
                bool isTrusted = ctx.Connection.ClientCertificate is { } clientCertificate
                    && DeviceIdentityService.ValidatePeerCertificate(clientCertificate, req.SenderFingerprint)
                    && _db.IsFingerprintTrusted(req.SenderFingerprint);
                // A token is made for every session, but the sender sees it only once the session
                // is accepted, either in the prepare response or through status polling.
                var sessionToken = DeviceIdentityService.GenerateSecureToken(32);
                
                // Status starts as "awaiting" from the class default. Policy keeps its default
                // value unless the approval path assigns one.
                var session = new IncomingTransferSession
                {
                    TransferId = req.TransferId,
                    SenderFingerprint = req.SenderFingerprint.ToLowerInvariant(),
                    SenderName = req.SenderName,
                    SessionToken = sessionToken,
                    DestinationRoot = destDir,
                    TotalBytes = req.TotalBytes
                };

                // Targets are resolved with Rename against the folder as it is now. Parent folders
                // are created here, even if the transfer is later rejected.
                foreach (var desc in req.Files)
                {
                    // Resolving every file at prepare time lets the file records store their final
                    // LocalPath before any data arrives.
                    var safeTarget = PathSanitizer.ResolveSafeDestination(destDir, desc.RelativePath, CollisionPolicy.Rename);
                    var parentDir = Path.GetDirectoryName(safeTarget)!;
                    Directory.CreateDirectory(parentDir);

                    // The partial name adds the first 8 characters of the transfer ID's SHA-256
                    // string. Two transfers writing the same target therefore use different
                    // .fastsend.part files.
                    var partialPath = safeTarget + "." + DeviceIdentityService.ComputeStringSha256(req.TransferId).Substring(0, 8) + ".fastsend.part";
                    // Entries are keyed by FileId, which the loop above has already made unique
                    // for file transfers.
                    session.Files[desc.FileId] = (desc, safeTarget, partialPath);
                }

                // From here the status, upload and resume endpoints can find the session, even
                // before the database insert and the approval decision.
                _sessions[req.TransferId] = session;

                // Persist transfer record
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var transferRecord = new TransferRecord
                {
                    Id = req.TransferId,
                    Direction = "receive",
                    SenderDeviceId = req.SenderDeviceId,
                    ReceiverDeviceId = _identity.DeviceId,
                    PeerName = req.SenderName,
                    PeerIp = ctx.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                    PeerPort = 0,
                    PeerFingerprint = req.SenderFingerprint.ToLowerInvariant(),
                    Status = TransferState.AwaitingAcceptance,
                    TransferType = req.TransferType,
                    TextPayload = req.TextPayload,
                    TotalFiles = req.TotalFiles,
                    TotalBytes = req.TotalBytes,
                    TransferredBytes = 0,
                    CreatedAt = now
                };

                // One file record is built per session entry, each marked Pending and carrying the
                // target path resolved above.
                var fileRecords = session.Files.Values.Select(x => new TransferFileRecord
                {
                    Id = x.Desc.FileId,
                    TransferId = req.TransferId,
                    FileName = x.Desc.FileName,
                    RelativePath = x.Desc.RelativePath,
                    LocalPath = x.FinalPath,
                    FileSize = x.Desc.FileSize,
                    MimeType = x.Desc.MimeType,
                    Sha256 = x.Desc.Sha256,
                    Status = TransferState.Pending,
                    TransferredBytes = 0,
                    ChunkSize = x.Desc.ChunkSize
                });

                // The transfer row and its file rows are written together in one call, with the
                // status AwaitingAcceptance.
                await _db.InsertTransferAsync(transferRecord, fileRecords);

                // Decide approval
                if (isTrusted && settings.AutoAcceptTrusted)
                {
                    session.Status = "accepted";
                    await HandleAcceptedTransferAsync(session, req);
                    return Results.Ok(new TransferPrepareResponse
                    {
                        Protocol = "FSP/1.0",
                        TransferId = req.TransferId,
                        Status = "accepted",
                        SessionToken = sessionToken
                    });
                }

                var approvalReq = new IncomingTransferApprovalRequest
                {
                    Request = req,
                    SenderIp = ctx.Connection.RemoteIpAddress?.ToString() ?? "Unknown"
                };

                // With no approval handler, the transfer is rejected at once rather than left
                // waiting for the timeout.
                if (TransferApprovalRequested == null)
                {
                    session.Status = "rejected";
                    await _db.UpdateTransferStatusAsync(req.TransferId, TransferState.Rejected, 0);
                    return Results.Ok(new TransferPrepareResponse
                    {
                        Protocol = "FSP/1.0",
                        TransferId = req.TransferId,
                        Status = "rejected"
                    });
                }

                // The handler runs synchronously on the request thread. The decision itself is
                // awaited in the background task below, so the sender gets "awaiting" without
                // waiting for the user.
                TransferApprovalRequested.Invoke(approvalReq);

                // The task is not awaited. The request returns right away and the sender learns
                // the outcome by polling the status endpoint.
                _ = Task.Run(async () =>
                {
                    // On timeout, TrySetResult forces a rejection. If the handler set a decision
                    // in the meantime, TrySetResult does nothing and the handler's decision
                    // stands.
                    var winner = await Task.WhenAny(approvalReq.Decision.Task, Task.Delay(ApprovalTimeout));
                    if (winner != approvalReq.Decision.Task)
                    {
                        approvalReq.Decision.TrySetResult((false, CollisionPolicy.Rename));
                    }

                    // This await has already finished, with either the user's choice or the forced
                    // (false, Rename).
                    var (accepted, policy) = await approvalReq.Decision.Task;
                    // Policy is stored for both outcomes; complete reads it when moving files.
                    session.Policy = policy;

                    if (accepted)
                    {
                        session.Status = "accepted";
                        await HandleAcceptedTransferAsync(session, req);
                    }
                    else
                    {
                        session.Status = "rejected";
                        await _db.UpdateTransferStatusAsync(req.TransferId, TransferState.Rejected, 0);
                    }
                });

                // The token is withheld here; the status endpoint hands it out once the session
                // becomes "accepted". PollIntervalMs tells the sender to poll once per second.
                return Results.Ok(new TransferPrepareResponse
                {
                    Protocol = "FSP/1.0",
                    TransferId = req.TransferId,
                    Status = "awaiting",
                    SessionToken = null,
                    PollIntervalMs = 1000
                });
            });

            // 4. Transfer Status
            app.MapGet("/api/v1/transfer/{transferId}/status", (string transferId) =>
            {
                // This endpoint needs no token. It returns the session token only while Status is
                // exactly "accepted", so a completed text transfer never exposes it.
                if (!_sessions.TryGetValue(transferId, out var session))
                {
                    return ErrorResult(StatusCodes.Status404NotFound, "ERR_DEVICE_NOT_FOUND", "Transfer Not Found", "Unknown transfer ID.", "Start a new transfer.", false);
                }

                return Results.Ok(new TransferStatusResponse
                {
                    TransferId = transferId,
                    Status = session.Status,
                    SessionToken = session.Status == "accepted" ? session.SessionToken : null
                });
            });

            // 5. Upload Chunk
            app.MapPut("/api/v1/transfer/{transferId}/files/{fileId}/chunks/{chunkIndex:int}", async (HttpContext ctx, string transferId, string fileId, int chunkIndex) =>
            {
                if (!_sessions.TryGetValue(transferId, out var session))
                {
                    return ErrorResult(StatusCodes.Status404NotFound, "ERR_DEVICE_NOT_FOUND", "Transfer Not Found", "Unknown transfer session.", "Restart transfer.", false);
                }

                if (!ValidateSessionToken(ctx, session))
                {
                    return ErrorResult(StatusCodes.Status401Unauthorized, "ERR_AUTH_FAILED", "Unauthorized", "Invalid or missing session token.", "Re-negotiate transfer.", false);
                }

                // Closed sessions refuse further chunks. "awaiting" is not on this list, but the
                // token check above cannot pass without the token, which only accepted sessions
                // reveal.
                if (session.Status is "cancelled" or "rejected" or "completed" or "failed")
                {
                    return ErrorResult(StatusCodes.Status409Conflict, "ERR_TRANSFER_INTERRUPTED", "Transfer Closed", $"Transfer is {session.Status}.", "Start a new transfer.", false);
                }

                // Any chunk arriving during a pause resumes the session.
                if (session.Status == "paused")
                {
                    session.Status = "accepted";
                }

                if (!session.Files.TryGetValue(fileId, out var fileEntry))
                {
                    return ErrorResult(StatusCodes.Status404NotFound, "ERR_FILE_UNAVAILABLE", "File Not Found", "Unknown file ID in transfer.", "Restart transfer.", false);
                }

                // Both headers are required. The offset is parsed as a long so files over 2 GiB
                // can be addressed, while the size is an int bounded below.
                if (!long.TryParse(ctx.Request.Headers["X-Chunk-Offset"], out long offset) || !int.TryParse(ctx.Request.Headers["X-Chunk-Size"], out int expectedSize))
                {
                    return ErrorResult(StatusCodes.Status400BadRequest, "ERR_PAYLOAD_TOO_LARGE", "Invalid Headers", "Missing X-Chunk-Offset or X-Chunk-Size.", "Retry chunk.", true);
                }

                // The SHA-256 header is optional; when it is empty, the chunk is stored without a
                // hash check.
                string expectedSha256 = ctx.Request.Headers["X-Chunk-SHA256"].ToString().ToLowerInvariant();

                if (expectedSize <= 0 || expectedSize > 4 * 1024 * 1024)
                {
                    return ErrorResult(StatusCodes.Status413PayloadTooLarge, "ERR_PAYLOAD_TOO_LARGE", "Invalid Chunk Size", "Chunk size out of bounds.", "Use <= 4 MiB chunks.", false);
                }

                // The chunk index is not tied to the offset; data is written at the offset. For
                // example, a 10,000,000-byte file with offset 8,388,608 and size 4,194,304 ends at
                // 12,582,912 and is refused. No chunk can pass for a zero-length file.
                if (offset < 0 || chunkIndex < 0 || (offset + expectedSize) > fileEntry.Desc.FileSize)
                {
                    return ErrorResult(StatusCodes.Status400BadRequest, "ERR_INVALID_REQUEST", "Invalid Chunk Range", "Chunk lies outside the declared file size.", "Restart transfer.", false);
                }

                // The whole body is buffered in memory, up to the Kestrel body limit, so its
                // length and hash can be checked before any disk write.
                using var ms = new MemoryStream(expectedSize);
                await ctx.Request.Body.CopyToAsync(ms);
                var chunkData = ms.ToArray();

                // The length must match exactly, so a body that is longer than declared is refused
                // as well.
                if (chunkData.Length != expectedSize)
                {
                    return ErrorResult(StatusCodes.Status400BadRequest, "ERR_TRANSFER_INTERRUPTED", "Incomplete Chunk", "Received fewer bytes than declared.", "Retry chunk.", true);
                }

                string receivedSha256 = DeviceIdentityService.ComputeBytesSha256(chunkData);
                if (!string.IsNullOrEmpty(expectedSha256) && !string.Equals(receivedSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorResult(StatusCodes.Status422UnprocessableEntity, "ERR_CHECKSUM_MISMATCH", "Chunk Checksum Mismatch", "Chunk SHA-256 verification failed.", "Retry chunk.", true);
                }

                // Write to partial file
                await using (var fs = new FileStream(fileEntry.Partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, 65536, true))
                {
                    // OpenOrCreate with a seek lets chunks arrive in any order. Seeking past the
                    // end grows the file, and FileShare.ReadWrite lets parallel uploads to the
                    // same file open it at the same time.
                    fs.Seek(offset, SeekOrigin.Begin);
                    await fs.WriteAsync(chunkData);
                }

                // Mark chunk verified
                await _db.MarkChunkVerifiedAsync(fileId, chunkIndex, expectedSize);
                
                // The in-memory set keyed "fileId:chunkIndex" stops a resent chunk from being
                // counted twice. If chunk 3 of "f1" arrives twice, its size is added once, though
                // its bytes are written both times.
                bool isNewChunk = session.ReceivedChunks.TryAdd($"{fileId}:{chunkIndex}", 0);
                // Interlocked keeps the running total correct when chunks of one transfer are
                // uploaded in parallel.
                long totalReceived = isNewChunk ? Interlocked.Add(ref session.TransferredBytes, expectedSize) : Interlocked.Read(ref session.TransferredBytes);

                // The database row gets the cumulative byte count after every chunk, so its
                // progress follows the in-memory total.
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Transferring, totalReceived);

                TransferProgressChanged?.Invoke(new IncomingTransferProgressEventArgs
                {
                    TransferId = transferId,
                    PeerName = session.SenderName,
                    State = TransferState.Transferring,
                    TransferredBytes = totalReceived,
                    TotalBytes = session.TotalBytes,
                    CurrentFileName = fileEntry.Desc.FileName
                });

                // ReceivedBytes is the transfer-wide total, not this file's.
                return Results.Ok(new ChunkUploadResponse
                {
                    ChunkIndex = chunkIndex,
                    Verified = true,
                    ReceivedBytes = totalReceived
                });
            });

            // 6. Resume Query
            app.MapGet("/api/v1/transfer/{transferId}/resume", async (HttpContext ctx, string transferId) =>
            {
                // This works in any session state, so a sender can rebuild its plan after pause or
                // failure.
                if (!_sessions.TryGetValue(transferId, out var session))
                {
                    return ErrorResult(StatusCodes.Status404NotFound, "ERR_DEVICE_NOT_FOUND", "Transfer Not Found", "Cannot resume unknown transfer.", "Start a new transfer.", false);
                }

                if (!ValidateSessionToken(ctx, session))
                {
                    return ErrorResult(StatusCodes.Status401Unauthorized, "ERR_AUTH_FAILED", "Unauthorized", "Invalid session token.", "Re-authenticate.", false);
                }

                var fileInfos = new List<ResumeFileInfo>();
                foreach (var kv in session.Files)
                {
                    // Verified chunks come from the database, written by MarkChunkVerifiedAsync in
                    // the upload endpoint, rather than from the in-memory ReceivedChunks set.
                    var verifiedChunks = await _db.GetVerifiedChunksAsync(kv.Key);
                    fileInfos.Add(new ResumeFileInfo
                    {
                        FileId = kv.Key,
                        FileSize = kv.Value.Desc.FileSize,
                        Sha256 = kv.Value.Desc.Sha256,
                        VerifiedChunks = verifiedChunks
                    });
                }

                return Results.Ok(new ResumeQueryResponse
                {
                    TransferId = transferId,
                    Status = session.Status,
                    Files = fileInfos
                });
            });

            // 7. Complete Transfer
            app.MapPost("/api/v1/transfer/{transferId}/complete", async (HttpContext ctx, string transferId) =>
            {
                if (!_sessions.TryGetValue(transferId, out var session))
                {
                    return ErrorResult(StatusCodes.Status404NotFound, "ERR_DEVICE_NOT_FOUND", "Transfer Not Found", "Unknown transfer.", "Restart.", false);
                }

                if (!ValidateSessionToken(ctx, session))
                {
                    return ErrorResult(StatusCodes.Status401Unauthorized, "ERR_AUTH_FAILED", "Unauthorized", "Invalid session token.", "Re-authenticate.", false);
                }

                // Repeating complete on a finished session returns success without re-verifying.
                if (session.Status == "completed")
                {
                    return Results.Ok(new CompleteTransferResponse { TransferId = transferId, Status = "completed", Verified = true });
                }

                if (session.Status is "cancelled" or "rejected" or "failed")
                {
                    return ErrorResult(StatusCodes.Status409Conflict, "ERR_TRANSFER_INTERRUPTED", "Transfer Closed", $"Transfer is {session.Status}.", "Start a new transfer.", false);
                }

                // Verifying is stored with the in-memory byte count before any hashing starts.
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Verifying, session.TransferredBytes);
                
                TransferProgressChanged?.Invoke(new IncomingTransferProgressEventArgs
                {
                    TransferId = transferId,
                    PeerName = session.SenderName,
                    State = TransferState.Verifying,
                    TransferredBytes = session.TransferredBytes,
                    TotalBytes = session.TotalBytes
                });

                // Verify and finalize each file
                foreach (var kv in session.Files)
                {
                    // finalPath is a local copy; reassigning it below does not change the session
                    // entry.
                    var (desc, finalPath, partPath) = kv.Value;

                    // Ensure zero byte files are created properly
                    if (desc.FileSize == 0)
                    {
                        // No chunk can pass the range check for a zero-length file, so its empty
                        // partial is written here and then hashed like any other file.
                        await File.WriteAllBytesAsync(partPath, Array.Empty<byte>());
                    }

                    // One missing partial fails the whole transfer and stops the loop. Files
                    // already moved in earlier iterations stay where they are.
                    if (!File.Exists(partPath))
                    {
                        session.Status = "failed";
                        await _db.UpdateTransferStatusAsync(transferId, TransferState.Failed, session.TransferredBytes, "ERR_FILE_UNAVAILABLE");
                        RaiseProgress(session, TransferState.Failed, $"{desc.FileName} was not received");
                        return ErrorResult(StatusCodes.Status404NotFound, "ERR_FILE_UNAVAILABLE", "Missing Partial File", $"Partial file for {desc.FileName} is missing.", "Retry transfer.", true);
                    }

                    // The whole partial file is hashed and compared, ignoring case, against the
                    // SHA-256 the sender declared in the manifest.
                    var finalSha256 = await DeviceIdentityService.ComputeFileSha256Async(partPath);
                    if (!string.Equals(finalSha256, desc.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        session.Status = "failed";
                        await _db.UpdateTransferStatusAsync(transferId, TransferState.Failed, session.TransferredBytes, "ERR_CHECKSUM_MISMATCH");
                        RaiseProgress(session, TransferState.Failed, $"SHA-256 mismatch for {desc.FileName}");
                        return ErrorResult(StatusCodes.Status422UnprocessableEntity, "ERR_CHECKSUM_MISMATCH", "Verification Failed", $"SHA-256 mismatch for {desc.FileName}.", "Retry transfer.", true);
                    }

                    // Rename tmp to final path based on collision policy. Prepare resolved the
                    // target before the policy was known, so Replace takes the file's own name.
                    if (session.Policy == CollisionPolicy.Replace)
                    {
                        finalPath = PathSanitizer.ResolveSafeDestination(session.DestinationRoot, desc.RelativePath, CollisionPolicy.Replace);
                    }

                    // Under Replace, an existing file is deleted first. Under any other policy, a
                    // file that appeared at the target after prepare causes the path to be
                    // resolved again with Rename.
                    if (File.Exists(finalPath) && session.Policy == CollisionPolicy.Replace)
                    {
                        File.Delete(finalPath);
                    }
                    else if (File.Exists(finalPath))
                    {
                        // Rename conflict already handled at prepare stage resolve but double check here
                        finalPath = PathSanitizer.ResolveSafeDestination(session.DestinationRoot, desc.RelativePath, CollisionPolicy.Rename);
                    }

                    // Overwrite is allowed only under Replace, so any other policy would throw
                    // rather than replace a file created after the check above.
                    File.Move(partPath, finalPath, session.Policy == CollisionPolicy.Replace);
                    // Each file row is marked completed with its real final path as soon as that
                    // file is moved.
                    await _db.UpdateTransferFileLocalPathAndStatusAsync(desc.FileId, finalPath, TransferState.Completed, desc.FileSize);
                }

                // Completed is set only after every file has been verified and moved; the stored
                // byte count is the declared total.
                session.Status = "completed";
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Completed, session.TotalBytes);
                
                TransferProgressChanged?.Invoke(new IncomingTransferProgressEventArgs
                {
                    TransferId = transferId,
                    PeerName = session.SenderName,
                    State = TransferState.Completed,
                    TransferredBytes = session.TotalBytes,
                    TotalBytes = session.TotalBytes
                });

                return Results.Ok(new CompleteTransferResponse
                {
                    TransferId = transferId,
                    Status = "completed",
                    Verified = true
                });
            });

            // 8. Pause / Cancel
            app.MapPost("/api/v1/transfer/{transferId}/pause", async (HttpContext ctx, string transferId) =>
            {
                // A missing session and a bad token both get the same 401 response.
                if (!_sessions.TryGetValue(transferId, out var session) || !ValidateSessionToken(ctx, session))
                {
                    return ErrorResult(StatusCodes.Status401Unauthorized, "ERR_AUTH_FAILED", "Unauthorized", "Invalid session.", "", false);
                }

                // The status becomes "paused" whatever it was before, and the next accepted chunk
                // upload sets it back to "accepted".
                session.Status = "paused";
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Paused, session.TransferredBytes);
                return Results.Ok(new { status = "paused" });
            });

            app.MapPost("/api/v1/transfer/{transferId}/cancel", async (HttpContext ctx, string transferId) =>
            {
                if (!_sessions.TryGetValue(transferId, out var session) || !ValidateSessionToken(ctx, session))
                {
                    return ErrorResult(StatusCodes.Status401Unauthorized, "ERR_AUTH_FAILED", "Unauthorized", "Invalid session.", "", false);
                }

                session.Status = "cancelled";
                // Partial files are deleted on a best-effort basis; delete errors are ignored.
                // Files already finished or moved are not touched.
                foreach (var kv in session.Files)
                {
                    try 
                    {
                        if (File.Exists(kv.Value.Partial)) File.Delete(kv.Value.Partial);
                    }
                    catch { }
                }
                await _db.UpdateTransferStatusAsync(transferId, TransferState.Cancelled, session.TransferredBytes);
                // The progress event carries "Sender cancelled the transfer" as its error message,
                // whether or not any partial files were deleted.
                RaiseProgress(session, TransferState.Cancelled, "Sender cancelled the transfer");
                return Results.Ok(new { status = "cancelled" });
            });
        }

        /// <summary>
        /// For text, acceptance is also completion: the payload is delivered through TextReceived
        /// and no upload follows. File transfers only move to Transferring and wait for chunks.
        /// </summary>
        private async Task HandleAcceptedTransferAsync(IncomingTransferSession session, TransferPrepareRequest req)
        {
            if (req.TransferType == "text" && !string.IsNullOrEmpty(req.TextPayload))
            {
                session.Status = "completed";
                await _db.UpdateTransferStatusAsync(req.TransferId, TransferState.Completed, 0);
                
                TextReceived?.Invoke(new IncomingTextReceivedEventArgs
                {
                    TransferId = req.TransferId,
                    SenderName = req.SenderName,
                    SenderPlatform = req.SenderPlatform,
                    Text = req.TextPayload
                });
            }
            else
            {
                await _db.UpdateTransferStatusAsync(req.TransferId, TransferState.Transferring, 0);
            }
        }

        /// <summary>
        /// Builds a progress event from the session's current counters. The byte count is read with
        /// Interlocked because chunk handlers may still be adding to it.
        /// </summary>
        private void RaiseProgress(IncomingTransferSession session, TransferState state, string? error = null)
        {
            TransferProgressChanged?.Invoke(new IncomingTransferProgressEventArgs
            {
                TransferId = session.TransferId,
                PeerName = session.SenderName,
                State = state,
                TransferredBytes = Interlocked.Read(ref session.TransferredBytes),
                TotalBytes = session.TotalBytes,
                ErrorMessage = error
            });
        }

        /// <summary>
        /// An empty or missing header is refused. FixedTimeEquals compares the UTF-8 bytes in time
        /// that does not depend on where they first differ, and returns false when the lengths
        /// differ.
        /// </summary>
        private static bool ValidateSessionToken(HttpContext ctx, IncomingTransferSession session)
        {
            string token = ctx.Request.Headers["X-FastSend-Token"].ToString();
            return !string.IsNullOrEmpty(token) && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(session.SessionToken));
        }

        /// <summary>
        /// Every error uses the same JSON shape, and the retryable flag tells the sender whether
        /// repeating the same request may succeed.
        /// </summary>
        private static IResult ErrorResult(int statusCode, string code, string title, string message, string suggestion, bool retryable)
        {
            var response = new ErrorResponse
            {
                Error = new ErrorDetail
                {
                    Code = code,
                    Title = title,
                    Message = message,
                    Suggestion = suggestion,
                    Retryable = retryable
                }
            };
            return Results.Json(response, statusCode: statusCode);
        }

        /// <summary>
        /// Stops and disposes the host, which leaves the object in the same state as StopAsync.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await StopAsync();
        }

        /// <summary>
        /// Mutable per-transfer state that the endpoints read and write at the same time.
        /// </summary>
        private sealed class IncomingTransferSession
        {
            /// <summary>
            /// A public field rather than a property, because Interlocked.Add and Interlocked.Read
            /// need a ref to it.
            /// </summary>
            public long TransferredBytes;
            /// <summary>
            /// Assigned by the approval task; auto-accepted sessions keep the default value.
            /// </summary>
            public CollisionPolicy Policy { get; set; }
            public long TotalBytes { get; set; }
            public string TransferId { get; init; } = string.Empty;
            public string SenderFingerprint { get; init; } = string.Empty;
            public string SenderName { get; init; } = string.Empty;
            public string SessionToken { get; init; } = string.Empty;
            /// <summary>
            /// The values used are "awaiting", "accepted", "rejected", "paused", "cancelled",
            /// "completed" and "failed"; the endpoints compare these exact strings.
            /// </summary>
            public string Status { get; set; } = "awaiting";
            public string DestinationRoot { get; set; } = string.Empty;
            /// <summary>
            /// A plain Dictionary: it is filled only during prepare and only read afterwards.
            /// </summary>
            public Dictionary<string, (TransferFileDescriptor Desc, string FinalPath, string Partial)> Files { get; } = new();
            /// <summary>
            /// Used as a concurrent set; the byte values are never read.
            /// </summary>
            public ConcurrentDictionary<string, byte> ReceivedChunks { get; } = new();
        }
    }
}
