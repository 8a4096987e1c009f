/*
 * Keeps the app's local state in one SQLite file: settings, known devices, pairing tokens,
 * transfers with their files, and per-chunk verification records. Every method opens its own
 * short-lived connection through OpenConnection, which turns on foreign keys and WAL journaling,
 * so no connection is shared between calls. All writes go through one shared semaphore, so only
 * one write runs at a time, while reads skip the lock and can run alongside a write under WAL. The
 * constructor creates the schema once before any other method can run, and deleting a transfer
 * cascades to its files and their chunks.
 */
using System.Data.Common;
using FastSend.Core.Models;
using Microsoft.Data.Sqlite;

namespace FastSend.Core.Data;

public sealed class FastSendDatabase
{
    /// <summary>
    /// Built once in the constructor and reused by every OpenConnection call.
    /// </summary>
    private readonly string _connectionString;

    // Serializes writes to avoid SQLite busy contention.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public FastSendDatabase(string? databasePath = null)
    {
        // With no path given, the file goes under the user's local application data folder in a
        // FastSend subfolder.
        var dbPath = databasePath
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FastSend",
                "fastsend.db");

        // SQLite creates a missing database file but not its folder, so the folder is created
        // first. The path is made absolute so a bare file name still yields a directory, and
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);

        // ReadWriteCreate lets the first run create the file, and ForeignKeys asks the provider to
        // enable enforcement on each open.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true
        };

        _connectionString = builder.ToString();

        // Runs synchronously during construction, so every table exists before any other method
        // can be called.
        InitializeSchema();
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // Foreign keys are a per-connection setting in SQLite, so they are set again on each open;
        // without them, the ON DELETE CASCADE clauses would not remove child rows. WAL mode is
        // stored in the file, and setting it again only repeats the same mode.
        cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
        cmd.ExecuteNonQuery();

        return connection;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this against an existing database leaves its
    /// tables and rows as they are. All of it runs in one transaction, so a failure partway through
    /// leaves no partial schema.
    /// </summary>
    private void InitializeSchema()
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        cmd.CommandText = """
        CREATE TABLE IF NOT EXISTS SchemaVersion (
            Version INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Device (
            Id TEXT PRIMARY KEY,
            DeviceName TEXT NOT NULL,
            Platform TEXT NOT NULL,
            PublicKey TEXT NOT NULL DEFAULT '',
            Fingerprint TEXT NOT NULL UNIQUE,
            IsTrusted INTEGER NOT NULL DEFAULT 0,
            PairedAt INTEGER NULL,
            LastSeenAt INTEGER NOT NULL,
            LastConnectedAt INTEGER NULL
        );
        CREATE INDEX IF NOT EXISTS IX_Device_Trusted ON Device(IsTrusted);

        CREATE TABLE IF NOT EXISTS Transfer (
            Id TEXT PRIMARY KEY,
            Direction TEXT NOT NULL,
            SenderDeviceId TEXT NOT NULL,
            ReceiverDeviceId TEXT NOT NULL,
            PeerName TEXT NOT NULL DEFAULT '',
            PeerIp TEXT NOT NULL DEFAULT '',
            PeerPort INTEGER NOT NULL DEFAULT 53318,
            PeerFingerprint TEXT NOT NULL DEFAULT '',
            Status TEXT NOT NULL,
            TransferType TEXT NOT NULL DEFAULT 'files',
            TextPayload TEXT NULL,
            TotalFiles INTEGER NOT NULL,
            TotalBytes INTEGER NOT NULL,
            TransferredBytes INTEGER NOT NULL,
            CreatedAt INTEGER NOT NULL,
            StartedAt INTEGER NULL,
            CompletedAt INTEGER NULL,
            ErrorCode TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_Transfer_CreatedAt ON Transfer(CreatedAt DESC);
        CREATE INDEX IF NOT EXISTS IX_Transfer_Status ON Transfer(Status);

        CREATE TABLE IF NOT EXISTS TransferFile (
            Id TEXT PRIMARY KEY,
            TransferId TEXT NOT NULL,
            FileName TEXT NOT NULL,
            RelativePath TEXT NOT NULL,
            LocalPath TEXT NOT NULL DEFAULT '',
            FileSize INTEGER NOT NULL,
            MimeType TEXT NOT NULL,
            SHA256 TEXT NOT NULL,
            Status TEXT NOT NULL,
            TransferredBytes INTEGER NOT NULL,
            ChunkSize INTEGER NOT NULL,
            FOREIGN KEY (TransferId) REFERENCES Transfer(Id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS IX_TransferFile_TransferId ON TransferFile(TransferId);

        CREATE TABLE IF NOT EXISTS TransferChunk (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            TransferFileId TEXT NOT NULL,
            ChunkIndex INTEGER NOT NULL,
            ChunkSize INTEGER NOT NULL,
            IsVerified INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY (TransferFileId) REFERENCES TransferFile(Id) ON DELETE CASCADE
        );
        CREATE UNIQUE INDEX IF NOT EXISTS UX_TransferChunk_File_Index ON TransferChunk(TransferFileId, ChunkIndex);

        CREATE TABLE IF NOT EXISTS PairingSession (
            Id TEXT PRIMARY KEY,
            DeviceId TEXT NOT NULL,
            TokenHash TEXT NOT NULL,
            ExpiresAt INTEGER NOT NULL,
            UsedAt INTEGER NULL
        );
        CREATE INDEX IF NOT EXISTS IX_PairingSession_TokenHash ON PairingSession(TokenHash);

        CREATE TABLE IF NOT EXISTS AppSettings (
            Id INTEGER PRIMARY KEY CHECK (Id = 1),
            DeviceName TEXT NOT NULL,
            DownloadDirectory TEXT NOT NULL,
            Theme TEXT NOT NULL DEFAULT 'Light',
            Language TEXT NOT NULL DEFAULT 'en',
            AutoAcceptTrusted INTEGER NOT NULL DEFAULT 0,
            DiscoveryEnabled INTEGER NOT NULL DEFAULT 1,
            NotificationsEnabled INTEGER NOT NULL DEFAULT 1,
            MinimizeToTray INTEGER NOT NULL DEFAULT 1,
            StartWithWindows INTEGER NOT NULL DEFAULT 0,
            HistoryRetentionDays INTEGER NOT NULL DEFAULT 90,
            ListenPort INTEGER NOT NULL DEFAULT 53318
        );
        """;

        // A single command text holding many statements runs all of them in order.
        cmd.ExecuteNonQuery();

        // Ensure version row exists
        using (var ver = conn.CreateCommand())
        {
            // The version row is checked inside the same transaction that created the table, so a
            // brand-new database ends up with its table and its row 1 committed together.
            ver.Transaction = tx;
            ver.CommandText = "SELECT COUNT(*) FROM SchemaVersion;";
            var count = Convert.ToInt32(ver.ExecuteScalar());
            // Only an empty table gets a row, so repeated startups never add a second version row
            // and never change an existing value.
            if (count == 0)
            {
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO SchemaVersion (Version) VALUES (1);";
                ins.ExecuteNonQuery();
            }
        }

        // If anything above throws, the transaction is disposed without commit and rolls back.
        tx.Commit();
    }

    // ==================== AppSettings ====================

    public async Task<AppSettingsRecord> GetSettingsAsync()
    {
        // Reads the single settings row, Id 1, which the CHECK constraint makes the only row the
        // table can hold.
        await using var conn = OpenConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
        SELECT DeviceName, DownloadDirectory, Theme, Language,
               AutoAcceptTrusted, DiscoveryEnabled, NotificationsEnabled,
               MinimizeToTray, StartWithWindows, HistoryRetentionDays, ListenPort
        FROM AppSettings WHERE Id = 1;
        """;

        await using var reader = await cmd.ExecuteReaderAsync();
        // Booleans are stored as 0/1 integers, and any value other than 1 reads back as false.
        if (await reader.ReadAsync())
        {
            return new AppSettingsRecord
            {
                DeviceName = reader.GetString(0),
                DownloadDirectory = reader.GetString(1),
                Theme = reader.GetString(2),
                Language = reader.GetString(3),
                AutoAcceptTrusted = reader.GetInt32(4) == 1,
                DiscoveryEnabled = reader.GetInt32(5) == 1,
                NotificationsEnabled = reader.GetInt32(6) == 1,
                MinimizeToTray = reader.GetInt32(7) == 1,
                StartWithWindows = reader.GetInt32(8) == 1,
                HistoryRetentionDays = reader.GetInt32(9),
                ListenPort = reader.GetInt32(10)
            };
        }

        // First run, or a missing row: a default record is built, its download folder is created,
        // and the record is stored, so the next call reads it from the table instead. Two callers
        // racing here both save through the upsert, so they still end up with one row.
        var defaults = new AppSettingsRecord();
        Directory.CreateDirectory(defaults.DownloadDirectory);
        await SaveSettingsAsync(defaults);
        return defaults;
    }

    /// <summary>
    /// Writes the whole settings record as the single row. The insert creates Id 1 when it is
    /// missing, and ON CONFLICT overwrites every column when it exists, so callers always pass a
    /// complete record.
    /// </summary>
    public async Task SaveSettingsAsync(AppSettingsRecord s)
    {
        // Taken before opening the connection and released in finally, so a failing write still
        // frees the lock for the next writer.
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            INSERT INTO AppSettings (Id, DeviceName, DownloadDirectory, Theme, Language, AutoAcceptTrusted, DiscoveryEnabled, NotificationsEnabled, MinimizeToTray, StartWithWindows, HistoryRetentionDays, ListenPort)
            VALUES (1, @dn, @dd, @th, @lg, @aa, @de, @ne, @mt, @sw, @hr, @lp)
            ON CONFLICT(Id) DO UPDATE SET
                DeviceName = excluded.DeviceName,
                DownloadDirectory = excluded.DownloadDirectory,
                Theme = excluded.Theme,
                Language = excluded.Language,
                AutoAcceptTrusted = excluded.AutoAcceptTrusted,
                DiscoveryEnabled = excluded.DiscoveryEnabled,
                NotificationsEnabled = excluded.NotificationsEnabled,
                MinimizeToTray = excluded.MinimizeToTray,
                StartWithWindows = excluded.StartWithWindows,
                HistoryRetentionDays = excluded.HistoryRetentionDays,
                ListenPort = excluded.ListenPort;
            """;

            cmd.Parameters.AddWithValue("@dn", s.DeviceName);
            cmd.Parameters.AddWithValue("@dd", s.DownloadDirectory);
            cmd.Parameters.AddWithValue("@th", s.Theme);
            cmd.Parameters.AddWithValue("@lg", s.Language);
            cmd.Parameters.AddWithValue("@aa", s.AutoAcceptTrusted ? 1 : 0);
            cmd.Parameters.AddWithValue("@de", s.DiscoveryEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@ne", s.NotificationsEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@mt", s.MinimizeToTray ? 1 : 0);
            cmd.Parameters.AddWithValue("@sw", s.StartWithWindows ? 1 : 0);
            cmd.Parameters.AddWithValue("@hr", s.HistoryRetentionDays);
            cmd.Parameters.AddWithValue("@lp", s.ListenPort);

            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // ==================== Trusted Devices ====================

    public async Task UpsertDeviceAsync(DeviceRecord d)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            // MAX means an upsert can raise IsTrusted from 0 to 1 but never lower it; for example,
            // a stored 1 and a passed 0 give 1. COALESCE keeps the first PairedAt ever stored, and
            // keeps the old LastConnectedAt when the new one is null. Taking trust away is left to
            // RevokeTrustAsync.
            cmd.CommandText = """
            INSERT INTO Device (Id, DeviceName, Platform, PublicKey, Fingerprint, IsTrusted, PairedAt, LastSeenAt, LastConnectedAt)
            VALUES (@id, @name, @plat, @pk, @fp, @tr, @pa, @ls, @lc)
            ON CONFLICT(Fingerprint) DO UPDATE SET
                DeviceName = excluded.DeviceName,
                Platform = excluded.Platform,
                IsTrusted = MAX(Device.IsTrusted, excluded.IsTrusted),
                PairedAt = COALESCE(Device.PairedAt, excluded.PairedAt),
                LastSeenAt = excluded.LastSeenAt,
                LastConnectedAt = COALESCE(excluded.LastConnectedAt, Device.LastConnectedAt);
            """;

            cmd.Parameters.AddWithValue("@id", d.Id);
            cmd.Parameters.AddWithValue("@name", d.DeviceName);
            cmd.Parameters.AddWithValue("@plat", d.Platform);
            cmd.Parameters.AddWithValue("@pk", d.PublicKey);
            cmd.Parameters.AddWithValue("@fp", d.Fingerprint);
            cmd.Parameters.AddWithValue("@tr", d.IsTrusted ? 1 : 0);
            // Null nullable timestamps become DBNull so they are stored as SQL NULL.
            cmd.Parameters.AddWithValue("@pa", d.PairedAt ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ls", d.LastSeenAt);
            cmd.Parameters.AddWithValue("@lc", d.LastConnectedAt ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Synchronous lookup. The passed fingerprint is lowercased first, so it matches only rows
    /// whose stored Fingerprint is lowercase. An unknown fingerprint returns null from
    /// ExecuteScalar, which yields false.
    /// </summary>
    public bool IsFingerprintTrusted(string fingerprint)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT IsTrusted FROM Device WHERE Fingerprint = @fp LIMIT 1;";
        cmd.Parameters.AddWithValue("@fp", fingerprint.ToLowerInvariant());
        var res = cmd.ExecuteScalar();
        return res != null && Convert.ToInt32(res) == 1;
    }

    /// <summary>
    /// Only rows with IsTrusted = 1 are returned, sorted by name. Null PairedAt and LastConnectedAt
    /// are mapped back to null.
    /// </summary>
    public async Task<List<DeviceRecord>> GetTrustedDevicesAsync()
    {
        var list = new List<DeviceRecord>();
        await using var conn = OpenConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
        SELECT Id, DeviceName, Platform, PublicKey, Fingerprint,
               IsTrusted, PairedAt, LastSeenAt, LastConnectedAt
        FROM Device
        WHERE IsTrusted = 1
        ORDER BY DeviceName ASC;
        """;

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new DeviceRecord
            {
                Id = r.GetString(0),
                DeviceName = r.GetString(1),
                Platform = r.GetString(2),
                PublicKey = r.GetString(3),
                Fingerprint = r.GetString(4),
                IsTrusted = r.GetInt32(5) == 1,
                PairedAt = r.IsDBNull(6) ? null : r.GetInt64(6),
                LastSeenAt = r.GetInt64(7),
                LastConnectedAt = r.IsDBNull(8) ? null : r.GetInt64(8)
            });
        }

        return list;
    }

    /// <summary>
    /// Matches the fingerprint exactly as given, with no lowercasing. An unknown fingerprint
    /// updates nothing and raises no error.
    /// </summary>
    public async Task RenameTrustedDeviceAsync(string fingerprint, string newName)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Device SET DeviceName = @name WHERE Fingerprint = @fp;";
            cmd.Parameters.AddWithValue("@name", newName);
            cmd.Parameters.AddWithValue("@fp", fingerprint);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Deletes the device row entirely instead of clearing IsTrusted, so a later upsert for the
    /// same fingerprint inserts a fresh row with a new Id, key and pairing time.
    /// </summary>
    public async Task RevokeTrustAsync(string fingerprint)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Device WHERE Fingerprint = @fp;";
            cmd.Parameters.AddWithValue("@fp", fingerprint);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // ==================== Pairing Sessions ====================

    public async Task CreatePairingSessionAsync(PairingSessionRecord session)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            INSERT INTO PairingSession (Id, DeviceId, TokenHash, ExpiresAt, UsedAt)
            VALUES (@id, @did, @th, @exp, NULL);
            """;
            cmd.Parameters.AddWithValue("@id", session.Id);
            cmd.Parameters.AddWithValue("@did", session.DeviceId);
            cmd.Parameters.AddWithValue("@th", session.TokenHash);
            cmd.Parameters.AddWithValue("@exp", session.ExpiresAt);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Single-use check-and-mark. One UPDATE both tests that the token is unused and unexpired and
    /// stamps UsedAt, so a second call with the same hash finds UsedAt set and returns false.
    /// ExpiresAt is compared against Unix milliseconds.
    /// </summary>
    public async Task<bool> ConsumePairingTokenAsync(string tokenHash)
    {
        await _writeLock.WaitAsync();
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await using var conn = OpenConnection();
            await using var tx = conn.BeginTransaction();
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;

            // For example, with ExpiresAt = 5000 and now = 4999, the row matches and gets UsedAt =
            // 4999. At now = 5000 the token counts as expired, because the comparison is strictly
            // greater-than. If several rows share the hash, all unused, unexpired ones are marked
            // and the call still returns true.
            cmd.CommandText = """
            UPDATE PairingSession SET UsedAt = @now
            WHERE TokenHash = @th AND UsedAt IS NULL AND ExpiresAt > @now;
            """;
            cmd.Parameters.AddWithValue("@now", now);
            cmd.Parameters.AddWithValue("@th", tokenHash);

            var rows = await cmd.ExecuteNonQueryAsync();
            tx.Commit();
            return rows > 0;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // ==================== Transfers ====================

    public async Task InsertTransferAsync(TransferRecord t, IEnumerable<TransferFileRecord> files)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var tx = conn.BeginTransaction();

            // The Transfer row has to be inserted before its files, because each TransferFile
            // row's TransferId references it through a foreign key. Each file's TransferId must
            // equal t.Id, or the insert fails and everything rolls back.
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                INSERT INTO Transfer (Id, Direction, SenderDeviceId, ReceiverDeviceId, PeerName, PeerIp, PeerPort, PeerFingerprint, Status, TransferType, TextPayload, TotalFiles, TotalBytes, TransferredBytes, CreatedAt, StartedAt, CompletedAt, ErrorCode)
                VALUES (@id, @dir, @sdi, @rdi, @pn, @pip, @pport, @pfp, @st, @tt, @tp, @tf, @tb, @trb, @ca, @sa, @coa, @ec);
                """;

                cmd.Parameters.AddWithValue("@id", t.Id);
                cmd.Parameters.AddWithValue("@dir", t.Direction);
                cmd.Parameters.AddWithValue("@sdi", t.SenderDeviceId);
                cmd.Parameters.AddWithValue("@rdi", t.ReceiverDeviceId);
                cmd.Parameters.AddWithValue("@pn", t.PeerName);
                cmd.Parameters.AddWithValue("@pip", t.PeerIp);
                cmd.Parameters.AddWithValue("@pport", t.PeerPort);
                cmd.Parameters.AddWithValue("@pfp", t.PeerFingerprint);
                // Status is stored as the enum's name, which the readers parse back and
                // UpdateTransferStatusAsync compares against names such as 'Completed'.
                cmd.Parameters.AddWithValue("@st", t.Status.ToString());
                cmd.Parameters.AddWithValue("@tt", t.TransferType);
                cmd.Parameters.AddWithValue("@tp", (object?)t.TextPayload ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tf", t.TotalFiles);
                cmd.Parameters.AddWithValue("@tb", t.TotalBytes);
                cmd.Parameters.AddWithValue("@trb", t.TransferredBytes);
                cmd.Parameters.AddWithValue("@ca", t.CreatedAt);
                cmd.Parameters.AddWithValue("@sa", (object?)t.StartedAt ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@coa", (object?)t.CompletedAt ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ec", (object?)t.ErrorCode ?? DBNull.Value);

                await cmd.ExecuteNonQueryAsync();
            }

            // The files sequence is enumerated once, inside the transaction and the write lock.
            foreach (var f in files)
            {
                await using var fc = conn.CreateCommand();
                fc.Transaction = tx;
                fc.CommandText = """
                INSERT INTO TransferFile (Id, TransferId, FileName, RelativePath, LocalPath, FileSize, MimeType, SHA256, Status, TransferredBytes, ChunkSize)
                VALUES (@id, @tid, @fn, @rp, @lp, @fs, @mt, @sha, @st, @tb, @cs);
                """;

                fc.Parameters.AddWithValue("@id", f.Id);
                fc.Parameters.AddWithValue("@tid", f.TransferId);
                fc.Parameters.AddWithValue("@fn", f.FileName);
                fc.Parameters.AddWithValue("@rp", f.RelativePath);
                fc.Parameters.AddWithValue("@lp", f.LocalPath);
                fc.Parameters.AddWithValue("@fs", f.FileSize);
                fc.Parameters.AddWithValue("@mt", f.MimeType);
                fc.Parameters.AddWithValue("@sha", f.Sha256);
                fc.Parameters.AddWithValue("@st", f.Status.ToString());
                fc.Parameters.AddWithValue("@tb", f.TransferredBytes);
                fc.Parameters.AddWithValue("@cs", f.ChunkSize);

                await fc.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Sets status and byte count, and derives the timestamps. StartedAt is set only the first time
    /// the status is Transferring, and later calls keep it. CompletedAt is set to now on each
    /// terminal status. A null errorCode keeps any stored code.
    /// </summary>
    public async Task UpdateTransferStatusAsync(string transferId, TransferState status, long transferredBytes, string? errorCode = null)
    {
        await _writeLock.WaitAsync();
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            // For example, Transferring at time 100 gives StartedAt 100. Transferring again at 200
            // keeps 100. Completed at 300 gives CompletedAt 300. A later Failed at 400 changes
            // CompletedAt to 400, and StartedAt stays at 100.
            cmd.CommandText = """
            UPDATE Transfer
            SET Status = @st,
                TransferredBytes = @tb,
                StartedAt = COALESCE(StartedAt, CASE WHEN @st = 'Transferring' THEN @now ELSE NULL END),
                CompletedAt = CASE WHEN @st IN ('Completed', 'Failed', 'Cancelled', 'Rejected') THEN @now ELSE CompletedAt END,
                ErrorCode = COALESCE(@ec, ErrorCode)
            WHERE Id = @id;
            """;

            cmd.Parameters.AddWithValue("@st", status.ToString());
            cmd.Parameters.AddWithValue("@tb", transferredBytes);
            cmd.Parameters.AddWithValue("@now", now);
            cmd.Parameters.AddWithValue("@ec", (object?)errorCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", transferId);

            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Records one chunk as verified, then recomputes the file's TransferredBytes from all verified
    /// chunks in the same transaction, so the two never disagree after commit.
    /// </summary>
    public async Task MarkChunkVerifiedAsync(string transferFileId, int chunkIndex, int chunkSize)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var tx = conn.BeginTransaction();

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The unique index on (TransferFileId, ChunkIndex) turns a repeated chunk into an
                // update. That update only sets IsVerified, so the ChunkSize stored at first
                // insert is kept.
                cmd.CommandText = """
                INSERT INTO TransferChunk (TransferFileId, ChunkIndex, ChunkSize, IsVerified)
                VALUES (@fid, @idx, @sz, 1)
                ON CONFLICT(TransferFileId, ChunkIndex) DO UPDATE SET IsVerified = 1;
                """;

                cmd.Parameters.AddWithValue("@fid", transferFileId);
                cmd.Parameters.AddWithValue("@idx", chunkIndex);
                cmd.Parameters.AddWithValue("@sz", chunkSize);
                await cmd.ExecuteNonQueryAsync();
            }

            await using (var upd = conn.CreateCommand())
            {
                upd.Transaction = tx;
                // Recomputing the sum, rather than adding to it, keeps the count correct when a
                // chunk is marked twice. For example, chunks 0 and 1 of 4096 bytes give 8192, and
                // marking chunk 1 again still gives 8192. COALESCE turns an empty sum into 0.
                upd.CommandText = """
                UPDATE TransferFile
                SET TransferredBytes = COALESCE((SELECT SUM(ChunkSize) FROM TransferChunk WHERE TransferFileId = @fid AND IsVerified = 1), 0)
                WHERE Id = @fid;
                """;
                upd.Parameters.AddWithValue("@fid", transferFileId);
                await upd.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the verified chunk indexes in ascending order, or an empty list for an unknown file
    /// id.
    /// </summary>
    public async Task<List<int>> GetVerifiedChunksAsync(string transferFileId)
    {
        var list = new List<int>();
        await using var conn = OpenConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ChunkIndex FROM TransferChunk WHERE TransferFileId = @fid AND IsVerified = 1 ORDER BY ChunkIndex ASC;";
        cmd.Parameters.AddWithValue("@fid", transferFileId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(r.GetInt32(0));
        }

        return list;
    }

    /// <summary>
    /// Rows come back in no guaranteed order, since the query has no ORDER BY.
    /// </summary>
    public async Task<List<TransferFileRecord>> GetTransferFilesAsync(string transferId)
    {
        var list = new List<TransferFileRecord>();
        await using var conn = OpenConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
        SELECT Id, TransferId, FileName, RelativePath, LocalPath, FileSize, MimeType, SHA256, Status, TransferredBytes, ChunkSize
        FROM TransferFile
        WHERE TransferId = @tid;
        """;
        cmd.Parameters.AddWithValue("@tid", transferId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new TransferFileRecord
            {
                Id = r.GetString(0),
                TransferId = r.GetString(1),
                FileName = r.GetString(2),
                RelativePath = r.GetString(3),
                LocalPath = r.GetString(4),
                FileSize = r.GetInt64(5),
                MimeType = r.GetString(6),
                Sha256 = r.GetString(7),
                Status = Enum.TryParse<TransferState>(r.GetString(8), out var ts) ? ts : TransferState.PendingApproval,
                TransferredBytes = r.GetInt64(9),
                ChunkSize = r.GetInt32(10)
            });
        }

        return list;
    }

    /// <summary>
    /// Overwrites TransferredBytes directly with the passed value, replacing whatever
    /// MarkChunkVerifiedAsync last computed from the chunks.
    /// </summary>
    public async Task UpdateTransferFileLocalPathAndStatusAsync(string fileId, string localPath, TransferState status, long transferredBytes)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE TransferFile SET LocalPath = @lp, Status = @st, TransferredBytes = @tb WHERE Id = @id;";
            cmd.Parameters.AddWithValue("@lp", localPath);
            cmd.Parameters.AddWithValue("@st", status.ToString());
            cmd.Parameters.AddWithValue("@tb", transferredBytes);
            cmd.Parameters.AddWithValue("@id", fileId);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Newest transfers first, served by the descending CreatedAt index, capped at limit rows.
    /// SQLite treats a negative LIMIT as no limit.
    /// </summary>
    public async Task<List<TransferRecord>> GetTransferHistoryAsync(int limit = 200)
    {
        var list = new List<TransferRecord>();
        await using var conn = OpenConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
        SELECT Id, Direction, SenderDeviceId, ReceiverDeviceId, PeerName, PeerIp, PeerPort, PeerFingerprint,
               Status, TransferType, TextPayload, TotalFiles, TotalBytes, TransferredBytes, CreatedAt,
               StartedAt, CompletedAt, ErrorCode
        FROM Transfer
        ORDER BY CreatedAt DESC
        LIMIT @lim;
        """;
        cmd.Parameters.AddWithValue("@lim", limit);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new TransferRecord
            {
                Id = r.GetString(0),
                Direction = r.GetString(1),
                SenderDeviceId = r.GetString(2),
                ReceiverDeviceId = r.GetString(3),
                PeerName = r.GetString(4),
                PeerIp = r.GetString(5),
                PeerPort = r.GetInt32(6),
                PeerFingerprint = r.GetString(7),
                Status = Enum.TryParse<TransferState>(r.GetString(8), out var ts) ? ts : TransferState.PendingApproval,
                TransferType = r.GetString(9),
                TextPayload = r.IsDBNull(10) ? null : r.GetString(10),
                TotalFiles = r.GetInt32(11),
                TotalBytes = r.GetInt64(12),
                TransferredBytes = r.GetInt64(13),
                CreatedAt = r.GetInt64(14),
                StartedAt = r.IsDBNull(15) ? null : r.GetInt64(15),
                CompletedAt = r.IsDBNull(16) ? null : r.GetInt64(16),
                ErrorCode = r.IsDBNull(17) ? null : r.GetString(17)
            });
        }

        return list;
    }

    /// <summary>
    /// Removes only transfers in a terminal state, so pending or running ones remain. Through ON
    /// DELETE CASCADE, their TransferFile rows and those files' TransferChunk rows are deleted too.
    /// </summary>
    public async Task ClearTransferHistoryAsync()
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Transfer WHERE Status IN ('Completed', 'Failed', 'Cancelled', 'Rejected');";
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
