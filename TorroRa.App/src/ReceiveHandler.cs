/*
 * Turns a relay event about a new item into a local result. It fetches the item with the paired
 * desktop credentials, decrypts it with the shared item key, and then either puts text or links on
 * the clipboard or writes the bytes to the downloads folder. Chunked items go through a separate
 * chunk receiver and are accepted only as files. Clipboard writes and notifications are handed to
 * the injected UI dispatcher, while logging and the optional history callback run on the calling
 * thread. Both public entry points share one private path and differ only in how they treat a
 * missing pairing.
 */
using System.Windows.Forms;
using TorroRa.Core.Capture;
using TorroRa.Core.Crypto;
using TorroRa.Core.History;
using TorroRa.Core.Model;
using TorroRa.Core.Net;
using TorroRa.Core.Notifications;
using TorroRa.Core.State;
using TorroRa.Core.Transfers;

namespace TorroRa.App;

public sealed class ReceiveHandler
{
    private readonly IRelayApi _api;
    /// <summary>
    /// This is read on every call rather than once, so a pairing made or removed after construction
    /// is seen by the next event.
    /// </summary>
    private readonly Func<DeviceCredentials?> _credentials;
    private readonly Action<Action> _runOnUi;
    private readonly TransferNotificationService _notifications;
    private readonly OneShotContentSuppressor _selfWrittenSuppressor;
    private readonly Func<string> _downloadsDirectory;
    private readonly Action<HistoryEntry>? _recordHistory;

    public ReceiveHandler(
        IRelayApi api,
        Func<DeviceCredentials?> credentials,
        Action<Action> runOnUi,
        TransferNotificationService notifications,
        OneShotContentSuppressor selfWrittenSuppressor,
        Func<string>? downloadsDirectory = null,
        Action<HistoryEntry>? onEntry = null)
    {
        _api = api;
        _credentials = credentials;
        _runOnUi = runOnUi;
        _notifications = notifications;
        _selfWrittenSuppressor = selfWrittenSuppressor;
        // Defaults to the configured downloads folder. The delegate is evaluated per item, so a
        // changed setting applies to the next item.
        _downloadsDirectory = downloadsDirectory ?? (static () => AppConfig.DownloadsDirectory);
        _recordHistory = onEntry;
    }

    /// <summary>
    /// Events that arrive before pairing are dropped without error, but fetch, decryption or save
    /// failures still reach the caller.
    /// </summary>
    public async Task HandleAsync(WsEvent evt, CancellationToken ct)
    {
        var credentials = _credentials();
        if (credentials is null) return; // not paired yet
        await HandleWithCredentialsAsync(evt, credentials, ct);
    }

    /// <summary>
    /// Unlike HandleAsync, this treats a missing pairing as an error, and it returns the item's
    /// CreatedAt string exactly as the relay sent it.
    /// </summary>
    public async Task<string> HandleAndGetCreatedAtAsync(WsEvent evt, CancellationToken ct)
    {
        var credentials = _credentials()
            ?? throw new InvalidOperationException("Cannot receive an item without paired desktop credentials.");
        return await HandleWithCredentialsAsync(evt, credentials, ct);
    }

    private async Task<string> HandleWithCredentialsAsync(WsEvent evt, DeviceCredentials credentials, CancellationToken ct)
    {
        var item = await _api.GetItemAsync(evt.ItemId, credentials.DesktopSecret, ct);
        var keyBytes = Convert.FromBase64String(credentials.ItemKeyB64);
        var type = ItemTypeExtensions.FromWire(item.Type);

        if (item.Chunked)
        {
            // Chunk downloads need the extended relay interface and file metadata. If either is
            // missing, the item is rejected instead of falling back to the single-body path.
            if (_api is not IChunkedRelayApi chunkedApi) throw new InvalidOperationException("Relay client does not support chunk downloads.");
            if (type is not ItemType.File) throw new InvalidDataException("Chunked transfers must have file type metadata.");
            var received = await new ChunkedFileReceiver(chunkedApi).ReceiveAsync(item, keyBytes, credentials.DesktopSecret, _downloadsDirectory(), ct);
            _runOnUi(() => _notifications.FileReceived(received.Path, false));
            FileLog.Write($"received chunked file -> {received.Path} ({received.SizeBytes} bytes)");
            RecordReceived(item, credentials, type, Path.GetFileName(received.Path), received.SizeBytes, received.Path, text: null);
            return item.CreatedAt;
        }

        // Non-chunked items carry their whole encrypted body inline, and the item id is passed to
        // decryption along with the key.
        if (item.BodyB64 is null) throw new InvalidDataException("Legacy item body is missing.");
        var plaintext = PocketCrypto.DecryptWireBlob(item.BodyB64, keyBytes, item.ItemId);

        switch (type)
        {
            case ItemType.Text or ItemType.Link:
                var text = System.Text.Encoding.UTF8.GetString(plaintext);
                // Re-encoding the decoded string gives the exact UTF-8 bytes the clipboard will
                // hold. These can differ from the raw plaintext when it contained invalid UTF-8,
                // because those sequences become U+FFFD.
                var clipboardContent = System.Text.Encoding.UTF8.GetBytes(text);
                _runOnUi(() =>
                {
                    var data = new DataObject();
                    data.SetData(DataFormats.UnicodeText, false, text);
                    data.SetData(DataFormats.Text, false, text);
                    // This Windows clipboard format asks clipboard history and monitoring tools to
                    // skip the content; its payload is a four-byte zero.
                    data.SetData("ExcludeClipboardContentFromMonitorProcessing", false,
                        new MemoryStream(BitConverter.GetBytes(0), writable: false));
                    // The suppressor is armed just before the write with the same bytes, and
                    // cleared if the write throws, so it is not left waiting for content that
                    // never reached the clipboard.
                    _selfWrittenSuppressor.Arm(clipboardContent);
                    try
                    {
                        Clipboard.SetDataObject(data, copy: true);
                    }
                    catch
                    {
                        _selfWrittenSuppressor.Clear();
                        throw;
                    }
                    _notifications.TextReceived(text);
                });
                FileLog.Write($"received {type} -> clipboard ({plaintext.Length} bytes)");
                RecordReceived(item, credentials, type, filename: null, plaintext.Length, filePath: null, text);
                break;

            // Every non-text type, including images, is saved as a file; the image flag only
            // changes the notification.
            default:
                var dir = _downloadsDirectory();
                Directory.CreateDirectory(dir);
                // The relay-supplied filename is sanitized, with a type-based default, before it
                // is joined to the folder.
                var fileName = TransferFileName.SanitizeOrDefault(item.Filename, type);
                var dest = UniquePath(Path.Combine(dir, fileName));
                await File.WriteAllBytesAsync(dest, plaintext, ct);
                _runOnUi(() => _notifications.FileReceived(dest, type == ItemType.Image));
                FileLog.Write($"received {type} -> {dest} ({plaintext.Length} bytes)");
                RecordReceived(item, credentials, type, Path.GetFileName(dest), plaintext.Length, dest, null);
                break;
        }
        return item.CreatedAt;
    }

    private void RecordReceived(ItemResponse item, DeviceCredentials credentials, ItemType type, string? filename, long sizeBytes, string? filePath, string? text)
    {
        // History recording is optional. Its failures are logged and swallowed, so an item that
        // was already delivered is not reported as failed.
        if (_recordHistory is null) return;
        try { _recordHistory(new HistoryEntry(item.ItemId, HistoryDirection.Received, credentials.DesktopDeviceId, credentials.PhoneName, type, filename, sizeBytes, ParseCreatedAt(item.CreatedAt), filePath, text, null, null, HistoryImageState.None)); }
        catch (Exception ex) { FileLog.Write("history: received row was not recorded " + ex.Message); }
    }

    /// <summary>
    /// A string without an offset is taken as UTC, and an unparseable value falls back to the
    /// current time instead of throwing.
    /// </summary>
    internal static DateTimeOffset ParseCreatedAt(string createdAt)
        => DateTimeOffset.TryParse(
            createdAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : DateTimeOffset.UtcNow;

    /// <summary>
    /// If report.pdf exists, this tries report (1).pdf, then report (2).pdf, and returns the first
    /// name not found on disk.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
