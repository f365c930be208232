/*
 * Drives the app's receive path and two desktop UI paths with local test doubles. Handler builds a
 * ReceiveHandler over an in-memory item map, fixed credentials carrying a known key, a delegate
 * that runs each action directly, a notifier that records what it shows, a downloads folder under
 * the temp directory and a history sink that appends to a list. Add encrypts a body with that key
 * under its own item id unless a wire body is given, so a test can plant a blob encrypted for
 * another id. The clipboard test also runs the xclip tool and pumps the Windows Forms message
 * loop.
 */
extern alias app;
using System.Text;
using app::TorroRa.App;
using TorroRa.Core.Capture;
using TorroRa.Core.Crypto;
using TorroRa.Core.History;
using TorroRa.Core.Net;
using TorroRa.Core.Notifications;
using TorroRa.Core.State;
using Xunit;

namespace TorroRa.Tests;

public class ReceiveTests : IDisposable
{
    /// <summary>
    /// Not created up front; Dispose deletes it only if a test or the handler made it.
    /// </summary>
    private readonly string _downloads = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A known 32-byte key, bytes 1 through 32, shared by Add and the credentials.
    /// </summary>
    private readonly byte[] _key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    private readonly Dictionary<string, ItemResponse> _items = new();
    private readonly List<HistoryEntry> _history = new();
    private readonly List<NotificationContent> _shown = new();

    public void Dispose() { if (Directory.Exists(_downloads)) Directory.Delete(_downloads, recursive: true); }

    private ReceiveHandler Handler()
    {
        // The sixth argument is _key in Base64, the same key Add encrypts with.
        var credentials = new DeviceCredentials("priv", "pub", "phonepub", "secret", "desktop-1", Convert.ToBase64String(_key), "http://localhost:1", "token", "Phone");
        return new ReceiveHandler(new Relay(_items), () => credentials, run => run(), new TransferNotificationService(new Notifier(_shown)),
            new OneShotContentSuppressor(), () => _downloads, _history.Add);
    }

    /// <summary>
    /// Every item is named notes.txt, so two file items collide on name; the length is that of the
    /// plaintext body.
    /// </summary>
    private void Add(string id, string body, string? wireBody = null, string type = "file") =>
        _items[id] = new ItemResponse(id, type, "notes.txt", body.Length,
            wireBody ?? PocketCrypto.EncryptToWireBlob(Encoding.UTF8.GetBytes(body), _key, id), "2026-12-24T10:00:00Z");

    [Fact]
    public async Task Received_files_land_in_downloads_under_free_names_and_in_history()
    {
        // Each event uses a new handler; the second file with the same name is expected as notes
        // (1).txt, both receipts must reach history in order as Received, and each raises one
        // notification.
        Add("a", "first");
        Add("b", "second");
        await Handler().HandleAsync(new WsEvent("item", "a", "file"), CancellationToken.None);
        await Handler().HandleAsync(new WsEvent("item", "b", "file"), CancellationToken.None);
        Assert.Equal("first", File.ReadAllText(Path.Combine(_downloads, "notes.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(_downloads, "notes (1).txt")));
        Assert.Equal(["a", "b"], _history.Select(entry => entry.ItemId));
        Assert.All(_history, entry => Assert.Equal(HistoryDirection.Received, entry.Direction));
        Assert.Equal(2, _shown.Count);
    }

    [Fact]
    public async Task An_item_encrypted_for_another_id_is_refused_and_not_saved()
    {
        // The blob is encrypted for id other but served as item a, so decrypting with the id a
        // bound in must fail; the handler is expected to throw before writing any file or history
        // entry.
        Add("a", "x", PocketCrypto.EncryptToWireBlob(Encoding.UTF8.GetBytes("x"), _key, "other"));
        await Assert.ThrowsAnyAsync<Exception>(() => Handler().HandleAsync(new WsEvent("item", "a", "file"), CancellationToken.None));
        Assert.False(Directory.Exists(_downloads) && Directory.EnumerateFiles(_downloads).Any());
        Assert.Empty(_history);
    }

    [Fact]
    public async Task A_received_text_pastes_as_itself_in_another_program_and_a_text_copied_there_after_it_is_read()
    {
        // A received text item is expected on the system clipboard, where xclip reads it as
        // another program would.
        Add("t", "phone", type: "text");
        await Handler().HandleAsync(new WsEvent("item", "t", "text"), CancellationToken.None);
        System.Windows.Forms.Application.DoEvents(); // the tray app's message loop handles the write's X events
        // xclip runs on a worker task because it blocks until the clipboard owner answers, and the
        // owner answers only while this thread pumps messages.
        var paste = Task.Run(() => Xclip("-o -selection clipboard", input: null));
        while (!paste.IsCompleted) System.Windows.Forms.Application.DoEvents(); // the app answers xclip's request
        Assert.Equal("phone", paste.Result);
        // Another program then writes desk to the clipboard, and the app's reader must see it.
        Xclip("-selection clipboard", "desk");
        Thread.Sleep(500); // xclip takes the clipboard from its background process
        // The app reads again after an unavailable read, as TrayApplicationContext does.
        var reads = Enumerable.Range(0, 2).Select(_ => ClipboardReader.ReadSnapshotWithStatus(() => { })).ToList();
        // Only the last read is checked, since the first may report the clipboard as unavailable.
        Assert.Equal("desk", Encoding.UTF8.GetString(reads.Last().Snapshot.Item!.Content));
    }

    [Fact]
    public void A_history_window_loaded_while_hidden_draws_its_thumbnails_when_shown()
    {
        Directory.CreateDirectory(_downloads);
        // The database sits in the downloads folder so Dispose removes it; the image entry carries
        // a real 40 by 40 JPEG as its thumbnail.
        using var store = new SqliteHistoryStore(Path.Combine(_downloads, "history.db"), new DpapiBlobProtector());
        using var jpeg = new MemoryStream();
        using (var bitmap = new System.Drawing.Bitmap(40, 40)) bitmap.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
        store.Upsert(new HistoryEntry("i", HistoryDirection.Received, "p", "Phone", TorroRa.Core.Model.ItemType.Image, "a.png", 3, DateTimeOffset.UtcNow, ThumbnailJpeg: jpeg.ToArray()));
        // A Windows Forms synchronization context lets work the form schedules run on this thread
        // while it pumps messages, and thread exceptions are collected rather than lost; both are
        // restored in finally.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
        var errors = new List<Exception>();
        System.Threading.ThreadExceptionEventHandler onError = (_, e) => errors.Add(e.Exception);
        System.Windows.Forms.Application.ThreadException += onError;
        try
        {
            // The form loads while hidden: messages are pumped until its bound rows appear or ten
            // seconds pass, then it is shown, and one more pump must draw the thumbnail with no
            // thread exception.
            using var form = new HistoryForm(store, HistoryAccess.Unlocked, _ => true, null);
            var until = DateTime.UtcNow.AddSeconds(10);
            while (form.BoundRows.Count == 0 && DateTime.UtcNow < until) System.Windows.Forms.Application.DoEvents();
            form.Show();
            System.Windows.Forms.Application.DoEvents();
            Assert.Single(form.BoundRows);
            Assert.Empty(errors);
        }
        finally
        {
            System.Windows.Forms.Application.ThreadException -= onError;
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// With no input it reads the clipboard from standard output; otherwise it writes the input.
    /// Standard input is closed in both cases so xclip sees the end of data, and the call waits for
    /// the process to exit.
    /// </summary>
    private static string Xclip(string arguments, string? input)
    {
        using var xclip = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip", arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = input is null, UseShellExecute = false })!;
        xclip.StandardInput.Write(input ?? "");
        xclip.StandardInput.Close();
        var output = input is null ? xclip.StandardOutput.ReadToEnd() : "";
        xclip.WaitForExit();
        return output;
    }

    private sealed class Notifier(List<NotificationContent> shown) : INotifier
    {
        public void Notify(NotificationContent content) => shown.Add(content);
    }

    /// <summary>
    /// Serves items from the map by id, so an unknown id throws KeyNotFoundException; every other
    /// call throws NotSupportedException.
    /// </summary>
    private sealed class Relay(Dictionary<string, ItemResponse> items) : IRelayApi
    {
        public Task<ItemResponse> GetItemAsync(string itemId, string deviceSecret, CancellationToken ct) => Task.FromResult(items[itemId]);
        public Task<PairStartResponse> PairStartAsync(string desktopPubB64, string desktopName, CancellationToken ct) => throw new NotSupportedException();
        public Task<PairStatusResponse> PairStatusAsync(string pairingToken, string desktopSecret, CancellationToken ct) => throw new NotSupportedException();
        public Task<DeviceStatusResponse> DeviceStatusAsync(string desktopDeviceId, string desktopSecret, CancellationToken ct) => throw new NotSupportedException();
        public Task<CreateItemResponse> CreateItemAsync(CreateItemRequest req, string deviceSecret, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<ItemMetadataResponse>> ListItemsAsync(int limit, string deviceSecret, CancellationToken ct) => throw new NotSupportedException();
    }
}
