/*
 * Loads and saves the whole AppState as one JSON file. Credentials, pending uploads and chunked
 * sessions are serialised to JSON, passed through ISecretProtector and stored as strings, while
 * the other parts are written as plain JSON. Load turns an unreadable file into fresh state, moves
 * the bad file aside and raises a flag. Save snapshots the state under the same gate that
 * Synchronized exposes, then writes a temporary file that replaces the real one. Because a C# lock
 * is re-entrant, Save may be called from inside Synchronized.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorroRa.Core.Net;
using TorroRa.Core.Transfers;

namespace TorroRa.Core.State;

/// <summary>
/// Persists app state, protecting the device credentials and the upload queues. History,
/// settings and the receive cursor are stored as plain JSON.
/// </summary>
public sealed class StateStore
{
    private readonly string _filePath;
    private readonly ISecretProtector _protector;
    private readonly Action<string>? _log;
    /// <summary>
    /// Combined with the process id, this makes each write's scratch name distinct; Interlocked
    /// keeps two saves racing on one instance from picking the same number.
    /// </summary>
    private int _writeSequence;

    // Serialises the disk file between threads in this process. A lock, not a SemaphoreSlim:
    // the section has no await.
    private readonly object _gate = new();

    public StateStore(string filePath, ISecretProtector protector, Action<string>? log = null)
    {
        _filePath = filePath;
        _protector = protector;
        _log = log;
    }

    /// <summary>
    /// Runs <paramref name="change"/> while holding the state file's gate, so a read–modify–save
    /// cannot interleave with another thread's.
    /// </summary>
    public void Synchronized(Action change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (_gate)
        {
            // Monitor locks are re-entrant, so change can call Save without deadlocking on _gate.
            change();
        }
    }

    /// <summary>Whether a state file is on disk, without reading it.</summary>
    public bool HasSavedState => File.Exists(_filePath);

    /// <summary>Whether the last <see cref="Load"/> found an unreadable file and started fresh.</summary>
    public bool RecoveredFromUnreadableState { get; private set; }

    public AppState Load()
    {
        // A missing file is normal first-run state and does not set RecoveredFromUnreadableState.
        if (!File.Exists(_filePath)) return new AppState();
        try
        {
            // Only the filtered exception types (bad JSON, bad protected payloads, decryption
            // failures, bad arguments) trigger recovery; others, such as an IOException while
            // reading, reach the caller.
            return ReadState();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            _log?.Invoke("state: unreadable, starting fresh (" + ex.Message + ")");
            MoveStateAside();   // keep the damaged file for diagnosis
            RecoveredFromUnreadableState = true;
            return new AppState();
        }
    }

    private void MoveStateAside()
    {
        // Milliseconds make this effectively collision-free in practice; the format is
        // culture-invariant.
        string stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            // The timestamp suffix is added so earlier damaged copies survive; overwrite only
            // matters if two land in the same millisecond.
            File.Move(_filePath, _filePath + ".corrupt-" + stamp, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("state: could not set the old file aside " + ex.Message);
            try
            {
                // If the file cannot be moved, deleting it keeps the next Load from failing on the
                // same bytes again.
                File.Delete(_filePath);
            }
            catch (Exception deleteEx) when (deleteEx is IOException or UnauthorizedAccessException)
            {
                _log?.Invoke("state: could not remove the old file " + deleteEx.Message);
            }
        }
    }

    private AppState ReadState()
    {
        string json = File.ReadAllText(_filePath);
        // A file holding the JSON literal null reads as an empty OnDisk.
        OnDisk disk = JsonSerializer.Deserialize<OnDisk>(json) ?? new OnDisk();

        DeviceCredentials? credentials = null;
        // A failure to unprotect or parse credentials propagates, so Load discards the whole
        // state.
        if (!string.IsNullOrEmpty(disk.ProtectedCredentials))
            credentials = JsonSerializer.Deserialize<DeviceCredentials>(_protector.Unprotect(disk.ProtectedCredentials));

        List<QueuedUpload> pending = new();
        // Pending uploads, like credentials, are all-or-nothing: a bad payload fails the entire
        // read.
        if (!string.IsNullOrEmpty(disk.ProtectedPendingUploads))
            pending = JsonSerializer.Deserialize<List<QueuedUpload>>(_protector.Unprotect(disk.ProtectedPendingUploads)) ?? new();
        List<ChunkedUploadSessionRecord> chunked = new();
        if (!string.IsNullOrEmpty(disk.ProtectedChunkedUploads))
        {
            // Only JSON and format errors are absorbed here; a CryptographicException from
            // Unprotect still reaches Load's handler.
            try
            {
                chunked = JsonSerializer.Deserialize<List<ChunkedUploadSessionRecord>>(
                    _protector.Unprotect(disk.ProtectedChunkedUploads)) ?? new();
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                // An unrecognised chunked-upload shape must not cost the rest of the state.
                chunked = new();
            }
        }

        // A Settings value of null falls back to Default(). A missing key already received
        // Default() from the OnDisk initialiser.
        Settings settings = disk.Settings ?? Settings.Default();
        using JsonDocument document = JsonDocument.Parse(json);
        // Settings are read a second time from the raw element so that a legacy MaxBytes key,
        // which OnDisk's typed Settings ignores, is honoured.
        if (document.RootElement.TryGetProperty(nameof(OnDisk.Settings), out JsonElement settingsElement) && settingsElement.ValueKind == JsonValueKind.Object)
            settings = Settings.FromStateJson(settingsElement);
        // For example, a stored 1048576 with no marker becomes true and 3000000 becomes false. The
        // marker is written into the settings so the next Save persists it.
        if (settings.FollowPlanLimit is null)
        {
            // Without the marker, only an unchanged historical default limit follows the plan.
            settings.FollowPlanLimit = Settings.IsHistoricalDefaultMaxBytes(settings.PersonalMaxBytes);
        }

        // A cached plan whose limits fail HasValidLimits is dropped, so EffectiveMaxBytes falls
        // back to the personal limit.
        AppState state = new()
        {
            Credentials = credentials,
            Settings = settings,
            AccountPlan = disk.AccountPlan is { HasValidLimits: true } ? disk.AccountPlan : null,
            PendingUploads = pending,
            ChunkedUploads = chunked,
            History = disk.History ?? new List<SentRecord>(),
            LastReceivedCursor = disk.LastReceivedCursor,
            ReceivedItemIds = disk.ReceivedItemIds ?? new List<string>()
        };
        return state;
    }

    public void Save(AppState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Runs outside the lock because creating an existing directory is a no-op; the path must
        // include a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        lock (_gate)
        {
            // Building the snapshot inside the lock means the copied History and ReceivedItemIds
            // lists, and the protected strings, all come from one moment of this write.
            OnDisk disk = Snapshot(state);
            WriteAtomically(JsonSerializer.Serialize(disk, JsonOpts));
        }
    }

    private OnDisk Snapshot(AppState state) => new()
    {
        ProtectedCredentials = state.Credentials is null
            ? null
            : _protector.Protect(JsonSerializer.Serialize(state.Credentials)),
        ProtectedPendingUploads = state.PendingUploads.Count == 0
            ? null
            : _protector.Protect(JsonSerializer.Serialize(state.PendingUploads)),
        ProtectedChunkedUploads = state.ChunkedUploads.Count == 0
            ? null
            : _protector.Protect(JsonSerializer.Serialize(state.ChunkedUploads)),
        Settings = state.Settings,
        AccountPlan = state.AccountPlan,
        History = state.History.ToList(),
        LastReceivedCursor = state.LastReceivedCursor,
        ReceivedItemIds = state.ReceivedItemIds.ToList()
    };

    private void WriteAtomically(string contents)
    {
        // For example, state.json.4120-3.tmp sits next to the target, so the final move stays
        // within one directory.
        string temp = $"{_filePath}.{Environment.ProcessId}-{Interlocked.Increment(ref _writeSequence)}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // UTF-8 without a byte-order mark. Flush(true) pushes the bytes to disk before the
                // swap, so a crash leaves either the old file or the complete new one.
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(_filePath))
            {
                // File.Replace needs an existing destination, hence the branch. The null backup
                // name means no backup copy is kept.
                File.Replace(temp, _filePath, null);
                return;
            }
            // First save: no file exists yet to replace.
            File.Move(temp, _filePath);
        }
        catch
        {
            // Any failure removes the scratch file where possible, then rethrows the original
            // exception.
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log?.Invoke("state: left a scratch file behind " + ex.Message);
            }
            throw;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// The property names are the file's JSON keys, so renaming one stops existing files from
    /// loading that value.
    /// </summary>
    private sealed class OnDisk
    {
        public string? ProtectedCredentials { get; set; }
        public string? ProtectedPendingUploads { get; set; }
        public string? ProtectedChunkedUploads { get; set; }
        public AccountPlanCache? AccountPlan { get; set; }
        public string? LastReceivedCursor { get; set; }
        /// <summary>
        /// These initialisers apply when a key is absent from the file, which is different from a
        /// key stored as null.
        /// </summary>
        public Settings? Settings { get; set; } = TorroRa.Core.State.Settings.Default();
        public List<SentRecord>? History { get; set; } = new();
        public List<string>? ReceivedItemIds { get; set; } = new();
    }
}
