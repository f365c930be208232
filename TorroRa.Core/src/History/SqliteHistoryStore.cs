using Microsoft.Data.Sqlite;
using TorroRa.Core.Model;
using System.Text;

namespace TorroRa.Core.History;

/// <summary>
/// The history database. Every public call catches its own failures, logs them and
/// returns its failure value, so history can never stop transfers.
/// </summary>
public sealed class SqliteHistoryStore : IHistoryStore, IDisposable
{
    /// <summary>The schema version this build writes; applied versions are recorded.</summary>
    public const int SchemaVersion = 1;

    // One column order for every query, so ReadItem can index positionally.
    private const string SelectColumns =
        "item_id, direction, pairing_id, device_name, kind, filename, size_bytes, " +
        "created_at_ticks, file_path, text_cipher, thumbnail_cipher, image_state";

    /// <summary>
    /// Kept as a full path because it is also the base for the -wal, -shm and set-aside file names
    /// built in MoveDatabaseAside.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Everything written to the three cipher columns passes through this protector. If Protect
    /// fails, the column gets NULL instead of content.
    /// </summary>
    private readonly IBlobProtector _protector;
    private readonly Action<string>? _log;
    /// <summary>
    /// Serializes every use of _connection and _disposed across Run, RebuildDatabase,
    /// RebuildPending and Dispose, so the one connection is never used by two threads at once.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null after a failed rebuild or after Dispose. Run treats null while not disposed as a
    /// request to rebuild before doing any work.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Once set, Run returns its fallback and RebuildDatabase refuses to reopen, so a disposed
    /// store never touches the file again.
    /// </summary>
    private bool _disposed;

    /// <param name="databasePath">
    /// Full path of the database file; the directory is created if needed.
    /// </param>
    /// <param name="protector">Seals content at rest.</param>
    /// <param name="log">Optional log sink.</param>
    public SqliteHistoryStore(string databasePath, IBlobProtector protector, Action<string>? log = null)
    {
        // These argument checks are the only exceptions the constructor throws on purpose.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(protector);

        // Resolved once here, so a later change of the working directory does not move the
        // database.
        _databasePath = Path.GetFullPath(databasePath);
        _protector = protector;
        _log = log;
        // If the first open fails with a SQLite, IO or integrity error, the files are set aside
        // and a fresh database is opened. A failure of that second attempt propagates out of the
        // constructor.
        _connection = OpenOrRecover();
    }

    // --- Recovery ------------------------------------------------------------------

    /// <summary>
    /// True when a damaged database was found and rebuilt.
    /// </summary>
    public bool RecoveredFromCorruptDatabase { get; private set; }

    /// <summary>
    /// True when the live connection is gone and the next use tries to rebuild it.
    /// </summary>
    internal bool RebuildPending
    {
        // True only between a failed rebuild, or a corruption failure, and the next successful
        // rebuild. It is false after Dispose even though the connection is also null then.
        get { lock (_gate) return !_disposed && _connection == null; }
    }

    /// <summary>
    /// Replaces a database that failed. The old file is set aside, or deleted when it
    /// could not be moved; everything in it is lost.
    /// </summary>
    internal bool RebuildDatabase()
    {
        // Run already holds _gate when it calls this method; Monitor locks are reentrant, so the
        // nested lock succeeds on the same thread.
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }
            // Closed first so the connection no longer holds the files when MoveDatabaseAside
            // moves or deletes them.
            try { _connection?.Dispose(); }
            catch (Exception error) { _log?.Invoke("history: closing the old database failed " + error.Message); }
            // Cleared before the attempt, so any failure below leaves RebuildPending true and the
            // next Run tries again.
            _connection = null;
            try
            {
                // MoveDatabaseAside logs its own failures and never throws. If a file could
                // neither be moved nor deleted, OpenAndInitialize reopens the old file and may
                // fail again.
                MoveDatabaseAside();
                _connection = OpenAndInitialize();
                // Nothing resets this flag, so it reports whether any rebuild has happened during
                // this instance's life.
                RecoveredFromCorruptDatabase = true;
                return true;
            }
            catch (Exception error)
            {
                // Returns false with _connection still null, which is what makes the next Run
                // retry.
                _log?.Invoke("history: could not rebuild the database " + error.Message + "; trying again on the next write");
                return false;
            }
        }
    }

    // --- Writes --------------------------------------------------------------------

    public void Upsert(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var text = HistoryRetention.CapText(entry.Text);
        // A thumbnail that is empty or larger than MaxThumbnailBytes becomes null. On conflict,
        // COALESCE then keeps any thumbnail already stored instead of clearing it.
        var thumbnail = entry.ThumbnailJpeg is { Length: > 0 and <= HistoryRetention.MaxThumbnailBytes }
            ? entry.ThumbnailJpeg
            : null;
        // Example: a 12,000,000-byte image exceeds MaxImageBytes, so oversize is true, storedImage
        // is null and the state becomes TooLarge with no image_cipher written.
        var oversize = entry.ImageBytes is { Length: > 0 } image
            && image.Length > HistoryRetention.MaxImageBytes;
        var storedImage = !oversize && entry.ImageBytes is { Length: > 0 } ? entry.ImageBytes : null;
        // Precedence is TooLarge first, then Stored when bytes will be stored, otherwise the
        // caller's own ImageState.
        var imageState = oversize ? HistoryImageState.TooLarge
            : storedImage != null ? HistoryImageState.Stored
            : entry.ImageState;
        // The bool result of Run is discarded; a failed write is only visible in the log.
        Run(connection =>
        {
            // The insert and the trim share one transaction. Either both take effect or, if
            // anything throws before Commit, disposing the transaction rolls both back.
            using var transaction = connection.BeginTransaction();
            // New rows overwrite; for a colliding id and direction the newer transfer
            // replaces earlier fields and protected content it supplies, while COALESCE
            // keeps fields and content the newer transfer leaves unset.
            // image_state never retreats from a known state to "none".
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The conflict target matches the table's primary key. Example: if the same item
                // and direction are upserted again without a filename, filename keeps its first
                // value while pairing_id, kind, size_bytes and both timestamps take the new
                // values. The CASE tests the literal 'none', which is also the column's default.
                command.CommandText =
                    "INSERT INTO history_items (\n" +
                    "    item_id, direction, pairing_id, device_name, kind, filename,\n" +
                    "    size_bytes, created_at, created_at_ticks, file_path,\n" +
                    "    text_cipher, thumbnail_cipher, image_cipher, image_state)\n" +
                    "VALUES (\n" +
                    "    @item_id, @direction, @pairing_id, @device_name, @kind, @filename,\n" +
                    "    @size_bytes, @created_at, @created_at_ticks, @file_path,\n" +
                    "    @text_cipher, @thumbnail_cipher, @image_cipher, @image_state)\n" +
                    "ON CONFLICT(item_id, direction) DO UPDATE SET\n" +
                    "    pairing_id = excluded.pairing_id,\n" +
                    "    device_name = COALESCE(excluded.device_name, device_name),\n" +
                    "    kind = excluded.kind,\n" +
                    "    filename = COALESCE(excluded.filename, filename),\n" +
                    "    size_bytes = excluded.size_bytes,\n" +
                    "    created_at = excluded.created_at,\n" +
                    "    created_at_ticks = excluded.created_at_ticks,\n" +
                    "    file_path = COALESCE(excluded.file_path, file_path),\n" +
                    "    text_cipher = COALESCE(excluded.text_cipher, text_cipher),\n" +
                    "    thumbnail_cipher =\n" +
                    "        COALESCE(excluded.thumbnail_cipher, thumbnail_cipher),\n" +
                    "    image_cipher = COALESCE(excluded.image_cipher, image_cipher),\n" +
                    "    image_state = CASE\n" +
                    "        WHEN excluded.image_state = 'none' THEN image_state\n" +
                    "        ELSE excluded.image_state\n" +
                    "    END;";
                command.Parameters.AddWithValue("@item_id", entry.ItemId);
                command.Parameters.AddWithValue("@direction", entry.Direction.ToWire());
                command.Parameters.AddWithValue("@pairing_id", entry.PairingId);
                AddNullable(command, "@device_name", entry.DeviceName);
                command.Parameters.AddWithValue("@kind", entry.Kind.ToWire());
                AddNullable(command, "@filename", entry.Filename);
                command.Parameters.AddWithValue("@size_bytes", entry.SizeBytes);
                // This ISO 8601 text is only written. Ordering, pruning and reading all use
                // created_at_ticks instead.
                command.Parameters.AddWithValue("@created_at", entry.CreatedAt.ToUniversalTime().ToString("o"));
                // Stored as UTC ticks. ReadListItem rebuilds CreatedAt with a zero offset, so the
                // caller's original offset is not kept.
                command.Parameters.AddWithValue("@created_at_ticks", entry.CreatedAt.UtcTicks);
                AddNullable(command, "@file_path", entry.FilePath);
                // ProtectText yields null for null or empty text, and COALESCE then leaves
                // previously stored text in place.
                AddBlob(command, "@text_cipher", ProtectText(text));
                AddBlob(command, "@thumbnail_cipher", Protect(thumbnail));
                AddBlob(command, "@image_cipher", Protect(storedImage));
                command.Parameters.AddWithValue("@image_state", imageState.ToWire());
                command.ExecuteNonQuery();
            }
            // Retention: at most 1000 rows, deleting least-recent first.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // In SQLite a negative LIMIT means no limit, so the subquery picks every row after
                // the newest @cap. Example: with 1003 rows, the three oldest are deleted. Ties on
                // created_at_ticks are broken by rowid, keeping the higher one. The row just
                // written can itself be trimmed if its timestamp is older than the newest 1000.
                command.CommandText =
                    "DELETE FROM history_items WHERE rowid IN (\n" +
                    "    SELECT rowid FROM history_items\n" +
                    "    ORDER BY created_at_ticks DESC, rowid DESC\n" +
                    "    LIMIT -1 OFFSET @cap);";
                command.Parameters.AddWithValue("@cap", HistoryRetention.MaxRows);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            return true;
        }, false);
    }

    // --- Reads ---------------------------------------------------------------------

    public IReadOnlyList<HistoryListItem> List(int limit)
    {
        // Returns before Run, so a non-positive limit never triggers a rebuild attempt or touches
        // the database.
        if (limit <= 0)
        {
            return Array.Empty<HistoryListItem>();
        }
        return Run(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                $"SELECT {SelectColumns} FROM history_items " +
                "ORDER BY created_at_ticks DESC, rowid DESC LIMIT @limit;";
            command.Parameters.AddWithValue("@limit", limit);
            using var reader = command.ExecuteReader();
            var items = new List<HistoryListItem>();
            while (reader.Read())
            {
                items.Add(ReadListItem(reader));
            }
            // The cast gives the lambda and the array fallback one common type T for Run.
            return (IReadOnlyList<HistoryListItem>)items;
        }, Array.Empty<HistoryListItem>());
    }

    public string? LoadText(string itemId, HistoryDirection direction)
    {
        return Run(connection =>
        {
            // A missing row, a NULL column and an unreadable cipher all produce null, so callers
            // cannot tell these cases apart.
            var cipher = ReadBlobColumn(connection, "text_cipher", itemId, direction);
            if (cipher == null)
            {
                return null;
            }
            var plain = Unprotect(cipher);
            // Decoded as UTF-8, the same encoding ProtectText used when sealing.
            return plain == null ? null : Encoding.UTF8.GetString(plain);
        }, null);
    }

    public byte[]? LoadImage(string itemId, HistoryDirection direction)
    {
        return Run(connection =>
        {
            var cipher = ReadBlobColumn(connection, "image_cipher", itemId, direction);
            // Oversize images were never stored, so this returns null for them as well.
            return cipher == null ? null : Unprotect(cipher);
        }, null);
    }

    // --- Writes without a full entry -------------------------------------------------

    public bool SetThumbnail(string itemId, HistoryDirection direction, byte[] thumbnailJpeg)
    {
        // This throws to the caller rather than returning false, since it runs before Run.
        ArgumentNullException.ThrowIfNull(thumbnailJpeg);
        // Same size bounds as Upsert applies to thumbnails.
        if (thumbnailJpeg.Length == 0 || thumbnailJpeg.Length > HistoryRetention.MaxThumbnailBytes)
        {
            return false;
        }
        // Sealed before taking the lock, so encryption does not hold up other calls; a protector
        // failure returns false.
        var cipher = Protect(thumbnailJpeg);
        if (cipher == null)
        {
            return false;
        }
        return Run(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "UPDATE history_items SET thumbnail_cipher = @thumbnail " +
                "WHERE item_id = @item_id AND direction = @direction;";
            AddBlob(command, "@thumbnail", cipher);
            command.Parameters.AddWithValue("@item_id", itemId);
            command.Parameters.AddWithValue("@direction", direction.ToWire());
            // Only updates an existing row, so it returns false and creates nothing when the item
            // and direction are unknown.
            return command.ExecuteNonQuery() > 0;
        }, false);
    }

    // --- Deletion and retention ------------------------------------------------------

    public bool Remove(string itemId, HistoryDirection direction)
    {
        return Run(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "DELETE FROM history_items WHERE item_id = @item_id AND direction = @direction;";
            command.Parameters.AddWithValue("@item_id", itemId);
            command.Parameters.AddWithValue("@direction", direction.ToWire());
            // True only when a matching row existed and was deleted.
            return command.ExecuteNonQuery() > 0;
        }, false);
    }

    public void Clear()
    {
        Run(connection =>
        {
            using (var command = connection.CreateCommand())
            {
                // Runs without an explicit transaction. Housekeeping follows so the space freed by
                // the deleted blobs is actually returned.
                command.CommandText = "DELETE FROM history_items;";
                command.ExecuteNonQuery();
            }
            RunHousekeeping(connection);
            return true;
        }, false);
    }

    public int PruneOlderThan(DateTimeOffset cutoff)
    {
        return Run(connection =>
        {
            using var command = connection.CreateCommand();
            // The comparison is strict, so rows created exactly at the cutoff are kept. The result
            // is the number of rows deleted, and 0 also on failure.
            command.CommandText = "DELETE FROM history_items WHERE created_at_ticks < @cutoff;";
            command.Parameters.AddWithValue("@cutoff", cutoff.UtcTicks);
            return command.ExecuteNonQuery();
        }, 0);
    }

    public int Count()
    {
        return Run(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM history_items;";
            // COUNT(*) comes back as a 64-bit integer, which Convert.ToInt32 narrows.
            return Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }, 0);
    }

    /// <summary>
    /// Can be called on a schedule. It does the same WAL checkpoint and page reclaim that Clear
    /// does, without deleting rows.
    /// </summary>
    public void Housekeeping()
    {
        Run(connection =>
        {
            RunHousekeeping(connection);
            return true;
        }, false);
    }

    /// <summary>Applied schema versions (for tests and diagnostics).</summary>
    public IReadOnlyList<int> AppliedSchemaVersions()
    {
        // Reads the versions recorded by Initialize. After a rebuild this shows only the versions
        // applied to the fresh file.
        return Run(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT version FROM schema_migrations ORDER BY version;";
            using var reader = command.ExecuteReader();
            var versions = new List<int>();
            while (reader.Read())
            {
                versions.Add(reader.GetInt32(0));
            }
            return (IReadOnlyList<int>)versions;
        }, Array.Empty<int>());
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait for any in-flight Run before closing the connection.
        // A second call returns at once.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _connection?.Dispose();
            _connection = null;
        }
    }

    // --- Internals -----------------------------------------------------------------

    // Runs one command: a missing connection is rebuilt first, a corrupt database is
    // rebuilt after the failure, and any failure is logged and the fallback returned,
    // so a history failure never surfaces as a transfer failure.
    private T Run<T>(Func<SqliteConnection, T> work, T fallback)
    {
        // The lock is held across the work and any rebuild, so one slow query or rebuild blocks
        // every other call on this store.
        lock (_gate)
        {
            if (_disposed)
            {
                return fallback;
            }
            // A null connection is rebuilt first. If that fails, the work is skipped and the
            // fallback returned.
            if (_connection == null && !RebuildDatabase())
            {
                return fallback;
            }
            try
            {
                // Non-null here because either it was already set or RebuildDatabase just assigned
                // it.
                return work(_connection!);
            }
            catch (SqliteException error)
            {
                _log?.Invoke($"history: database write failed {error.SqliteErrorCode} {error.Message}");
                // Only the two corruption codes trigger a rebuild, which discards every stored
                // row. Other SQLite errors, such as a busy or full database, just return the
                // fallback and leave the file alone.
                if (IsCorruption(error))
                {
                    // The failed work is not retried after the rebuild, so this call still returns
                    // its fallback even when the rebuild succeeds.
                    RebuildDatabase();
                }
                return fallback;
            }
            catch (Exception error)
            {
                // Covers errors that are not SQLite errors, such as exceptions thrown while
                // converting stored values in ReadListItem.
                _log?.Invoke("history: database call failed " + error.Message);
                return fallback;
            }
        }
    }

    private SqliteConnection OpenOrRecover()
    {
        try
        {
            return OpenAndInitialize();
        }
        catch (Exception error) when (error is SqliteException or IOException or InvalidOperationException)
        {
            _log?.Invoke("history: database unusable (" + error.Message + "); starting a new one");
            MoveDatabaseAside();
            RecoveredFromCorruptDatabase = true;
            return OpenAndInitialize();
        }
    }

    private SqliteConnection OpenAndInitialize()
    {
        var directory = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Opens read-write and creates the file; one private, unpooled connection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            // If Open or Initialize throws, the connection is disposed before rethrowing, so no
            // handle stays on the file that recovery then moves aside.
            connection.Open();
            Initialize(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static void Initialize(SqliteConnection connection)
    {
        // auto_vacuum before any table: the mode only takes effect on a database
        // with no tables yet.
        ExecutePragma(connection, "PRAGMA auto_vacuum=INCREMENTAL;");
        // WAL mode creates the -wal and -shm companion files, which is why MoveDatabaseAside
        // handles those suffixes.
        ExecutePragma(connection, "PRAGMA journal_mode=WAL;");
        // In WAL mode, NORMAL skips some syncs on commit and accepts a risk of losing the latest
        // commits after a power loss.
        ExecutePragma(connection, "PRAGMA synchronous=NORMAL;");

        // quick_check rather than integrity_check, so the database opens fast.
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA quick_check;";
            var result = command.ExecuteScalar();
            // A healthy database returns the single value "ok". Any other result, or a non-string
            // one, is treated as damage and thrown so the caller sets the file aside.
            if (result is not string verdict || !verdict.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"history database failed its integrity check: {result}");
            }
        }

        using (var command = connection.CreateCommand())
        {
            // Created outside the transaction, so it also exists for the HasSchemaVersion check
            // that follows.
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS schema_migrations (\n" +
                "    version INTEGER PRIMARY KEY,\n" +
                "    applied_at TEXT NOT NULL);";
            command.ExecuteNonQuery();
        }

        // Once version 1 is recorded, later opens skip table creation entirely.
        if (HasSchemaVersion(connection, SchemaVersion))
        {
            return;
        }
        // The table, its index and the version row commit together, so the version is recorded
        // only when the schema exists. IF NOT EXISTS makes a repeat run harmless.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // One command carries two statements; Microsoft.Data.Sqlite runs each statement of a
            // command in turn.
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS history_items (\n" +
                "    item_id TEXT NOT NULL,\n" +
                "    direction TEXT NOT NULL,\n" +
                "    pairing_id TEXT NOT NULL,\n" +
                "    device_name TEXT,\n" +
                "    kind TEXT NOT NULL,\n" +
                "    filename TEXT,\n" +
                "    size_bytes INTEGER NOT NULL,\n" +
                "    created_at TEXT NOT NULL,\n" +
                "    created_at_ticks INTEGER NOT NULL,\n" +
                "    file_path TEXT,\n" +
                "    text_cipher BLOB,\n" +
                "    thumbnail_cipher BLOB,\n" +
                "    image_cipher BLOB,\n" +
                "    image_state TEXT NOT NULL DEFAULT 'none',\n" +
                "    PRIMARY KEY (item_id, direction));\n" +
                "\n" +
                "CREATE INDEX IF NOT EXISTS idx_history_items_recent\n" +
                "    ON history_items (created_at_ticks DESC);";
            command.ExecuteNonQuery();
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // OR IGNORE keeps a repeated insert of the same version from failing.
            command.CommandText = "INSERT OR IGNORE INTO schema_migrations (version, applied_at) VALUES (@version, @applied_at);";
            command.Parameters.AddWithValue("@version", SchemaVersion);
            command.Parameters.AddWithValue("@applied_at", DateTimeOffset.UtcNow.ToString("o"));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    private static bool HasSchemaVersion(SqliteConnection connection, int version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version = @version;";
        command.Parameters.AddWithValue("@version", version);
        // True when at least one row records the given version.
        return Convert.ToInt32(command.ExecuteScalar() ?? 0) > 0;
    }

    private static void ExecutePragma(SqliteConnection connection, string pragma)
    {
        using var command = connection.CreateCommand();
        command.CommandText = pragma;
        command.ExecuteNonQuery();
    }

    private static void RunHousekeeping(SqliteConnection connection)
    {
        // Folding the WAL into the database and reclaiming free pages keeps deleted
        // blobs from growing the file without bound.
        ExecutePragma(connection, "PRAGMA wal_checkpoint(TRUNCATE);");
        // With no page count, every free page is released. This works only because auto_vacuum was
        // set to INCREMENTAL before any table existed.
        ExecutePragma(connection, "PRAGMA incremental_vacuum;");
    }

    private void MoveDatabaseAside()
    {
        // A millisecond stamp keeps each set-aside group distinct, and overwrite: true covers two
        // rebuilds within the same millisecond.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff");
        // The main file and its WAL files share one stamp, so a set-aside group stays matched.
        foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
        {
            var path = _databasePath + suffix;
            if (!File.Exists(path))
            {
                continue;
            }
            try
            {
                File.Move(path, _databasePath + ".corrupt-" + stamp + suffix, overwrite: true);
            }
            catch (Exception error)
            {
                _log?.Invoke("history: could not set the old database aside " + error.Message);
                // Deleting is the last resort when the move fails; that file's content is then
                // gone for good.
                try { File.Delete(path); }
                catch (Exception deleteError) { _log?.Invoke("history: could not delete the old database " + deleteError.Message); }
            }
        }
    }

    private static bool IsCorruption(SqliteException error)
    {
        var code = error.SqliteErrorCode;
        return code is 11 /* SQLITE_CORRUPT */ or 26 /* SQLITE_NOTADB */;
    }

    // Returns the stored BLOB column value; null when the row or column is missing.
    private byte[]? ReadBlobColumn(
        SqliteConnection connection, string column, string itemId, HistoryDirection direction)
    {
        // The column name is placed into the SQL text directly, so callers must pass only fixed
        // column names, as LoadText and LoadImage do.
        using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT {column} FROM history_items WHERE item_id = @item_id AND direction = @direction;";
        command.Parameters.AddWithValue("@item_id", itemId);
        command.Parameters.AddWithValue("@direction", direction.ToWire());
        using var reader = command.ExecuteReader();
        // A missing row and a NULL column both return null.
        if (!reader.Read() || reader.IsDBNull(0))
        {
            return null;
        }
        return reader.GetFieldValue<byte[]>(0);
    }

    // Column order per SelectColumns; ciphertext columns are decrypted eagerly.
    private HistoryListItem ReadListItem(SqliteDataReader reader)
    {
        // Indexes 9 and 10 are text_cipher and thumbnail_cipher in SelectColumns. image_cipher is
        // not selected, so listing never reads full images.
        var textCipher = reader.IsDBNull(9) ? null : reader.GetFieldValue<byte[]>(9);
        var thumbnailCipher = reader.IsDBNull(10) ? null : reader.GetFieldValue<byte[]>(10);
        // Text and thumbnails are unsealed for every listed row. If unsealing fails, the row still
        // appears, without a snippet or thumbnail.
        var textPlain = textCipher == null ? null : Unprotect(textCipher);
        // HasThumbnail reflects whether the cipher is stored, so it can be true while
        // ThumbnailJpeg is null when unsealing failed.
        return new HistoryListItem(
            ItemId: reader.GetString(0),
            Direction: HistoryDirectionExtensions.FromWire(reader.GetString(1)),
            PairingId: reader.GetString(2),
            DeviceName: reader.IsDBNull(3) ? null : reader.GetString(3),
            Kind: ItemTypeExtensions.FromWire(reader.GetString(4)),
            Filename: reader.IsDBNull(5) ? null : reader.GetString(5),
            SizeBytes: reader.GetInt64(6),
            CreatedAt: new DateTimeOffset(reader.GetInt64(7), TimeSpan.Zero),
            FilePath: reader.IsDBNull(8) ? null : reader.GetString(8),
            TextSnippet: textPlain == null
                ? null
                : HistoryRetention.Snippet(Encoding.UTF8.GetString(textPlain)),
            HasText: textPlain != null,
            HasThumbnail: thumbnailCipher != null,
            ThumbnailJpeg: thumbnailCipher == null ? null : Unprotect(thumbnailCipher),
            ImageState: HistoryImageStateExtensions.FromWire(reader.IsDBNull(11) ? null : reader.GetString(11)));
    }

    private byte[]? ProtectText(string? text)
    {
        // Null and empty text both map to a NULL column.
        return string.IsNullOrEmpty(text) ? null : Protect(Encoding.UTF8.GetBytes(text));
    }

    private byte[]? Protect(byte[]? plaintext)
    {
        // An empty array is treated like null, so zero-length content is stored as NULL.
        if (plaintext == null || plaintext.Length == 0)
        {
            return null;
        }
        try
        {
            return _protector.Protect(plaintext);
        }
        catch (Exception error)
        {
            // Stores nothing rather than plaintext.
            _log?.Invoke("history: could not protect stored content " + error.Message);
            // The NULL that follows lets COALESCE in Upsert keep any older content for the row.
            return null;
        }
    }

    private byte[]? Unprotect(byte[] protectedBytes)
    {
        try
        {
            return _protector.Unprotect(protectedBytes);
        }
        catch (Exception error)
        {
            _log?.Invoke("history: could not read stored content " + error.Message);
            // The failure is logged and null is returned, so a bad cipher turns into absent
            // content rather than an error.
            return null;
        }
    }

    private static void AddNullable(SqliteCommand command, string name, string? value)
    {
        // A C# null is swapped for DBNull.Value so the parameter binds as SQL NULL, which COALESCE
        // in Upsert relies on.
        command.Parameters.AddWithValue(name, value is null ? DBNull.Value : value);
    }

    private static void AddBlob(SqliteCommand command, string name, byte[]? value)
    {
        // Same null handling as AddNullable, for sealed byte arrays.
        command.Parameters.AddWithValue(name, value is null ? DBNull.Value : value);
    }
}
