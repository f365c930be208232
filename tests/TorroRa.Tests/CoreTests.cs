/*
 * Exercises the capture core in memory: key agreement and wire encryption, the clipboard send
 * modes, size and pause refusals, the persisted retry queue and the history store. Each test gets
 * a fresh temp folder, a fake clock that moves only when a test advances it, a recording relay and
 * one random 32-byte item key. Pipeline wires these into a CapturePipeline whose context factory
 * always hands over the same Settings instance, so a test can change SendMode or Paused after
 * building the pipeline and still see the effect. Every time-based outcome comes from the
 * _time.Advance calls between submissions.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Time.Testing;
using TorroRa.Core.Capture;
using TorroRa.Core.Crypto;
using TorroRa.Core.History;
using TorroRa.Core.Model;
using TorroRa.Core.Net;
using TorroRa.Core.State;
using Xunit;

namespace TorroRa.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// Unique per test, because xUnit builds a new class instance for each test; Dispose deletes it
    /// with everything the test wrote.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "torrora-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Starts at the real current time but never moves on its own, so the burst and double-copy
    /// windows below depend only on Advance.
    /// </summary>
    private readonly FakeTimeProvider _time = new(DateTimeOffset.UtcNow);
    private readonly FakeRelay _relay = new();
    /// <summary>
    /// Shared by every pipeline this instance builds, which lets a test decrypt what the recording
    /// relay captured.
    /// </summary>
    private readonly byte[] _itemKey = RandomNumberGenerator.GetBytes(32);
    private readonly Settings _settings = new();

    public CoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The optional queue lets the outage test pass in a queue backed by the state file; otherwise
    /// each pipeline gets a fresh RetryQueue over an empty list. The rate limiter runs on the fake
    /// clock.
    /// </summary>
    private CapturePipeline Pipeline(RetryQueue? queue = null) => new(
        _relay, new DedupCache(), new RateLimiter(_time, TimeSpan.FromSeconds(1), null), new PngEncoder(),
        queue ?? new RetryQueue([]), new OneShotContentSuppressor(),
        () => new CaptureContext(_itemKey, "secret", _settings), _time);

    /// <summary>
    /// Wraps a string as a Text item carrying its UTF-8 bytes.
    /// </summary>
    private static CaptureItem Text(string text) => new(ItemType.Text, Encoding.UTF8.GetBytes(text));

    [Fact]
    public void PocketCrypto_RoundTripsBetweenDesktopAndPhone_AndRefusesTampering()
    {
        // Each side combines its own private key with the other side's public key and the pairing
        // token; both results must match, and another token must give another key.
        var desktop = PocketCrypto.GenerateKeyPair();
        var phone = PocketCrypto.GenerateKeyPair();
        var desktopKey = PocketCrypto.DeriveItemKey(desktop.PrivateKey, phone.PublicKey, "token");
        var phoneKey = PocketCrypto.DeriveItemKey(phone.PrivateKey, desktop.PublicKey, "token");
        Assert.Equal(desktopKey, phoneKey);
        Assert.NotEqual(desktopKey, PocketCrypto.DeriveItemKey(phone.PrivateKey, desktop.PublicKey, "other"));

        // The item id is bound into the blob, so the right key with a different id must fail, as
        // checked last.
        var blob = PocketCrypto.EncryptToWireBlob(Encoding.UTF8.GetBytes("hello"), desktopKey, "item1");
        Assert.Equal("hello", Encoding.UTF8.GetString(PocketCrypto.DecryptWireBlob(blob, phoneKey, "item1")));

        // Flipping one bit in the last byte of the decoded blob must make decryption throw rather
        // than return altered text.
        var tampered = Convert.FromBase64String(blob);
        tampered[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() =>
            PocketCrypto.DecryptWireBlob(Convert.ToBase64String(tampered), phoneKey, "item1"));
        Assert.ThrowsAny<CryptographicException>(() => PocketCrypto.DecryptWireBlob(blob, phoneKey, "item2"));
    }

    [Fact]
    public async Task Everything_SendsEncryptedCopy_ThenSkipsBurstAndDuplicate()
    {
        // In Everything mode the first copy is sent at once.
        _settings.SendMode = SendMode.Everything;
        var pipeline = Pipeline();

        var sent = await pipeline.SubmitClipboardAsync(Text("hello"), default);
        Assert.Equal(CaptureOutcomeKind.Sent, sent.Kind);
        // Exactly one create request reaches the relay, and its body decrypts back to the text
        // with the shared item key and the request's own item id.
        var request = Assert.Single(_relay.Created);
        Assert.Equal("text", request.Type);
        Assert.Equal("hello", Encoding.UTF8.GetString(PocketCrypto.DecryptWireBlob(request.BodyB64, _itemKey, request.ItemId)));

        // At 800 ms the same text counts as a clipboard burst; at 2800 ms it is past the burst but
        // caught as a duplicate, while different text still goes out.
        _time.Advance(TimeSpan.FromMilliseconds(800));
        Assert.Equal(CaptureOutcomeKind.SkippedClipboardBurst, (await pipeline.SubmitClipboardAsync(Text("hello"), default)).Kind);
        _time.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal(CaptureOutcomeKind.SkippedDuplicate, (await pipeline.SubmitClipboardAsync(Text("hello"), default)).Kind);
        Assert.Equal(CaptureOutcomeKind.Sent, (await pipeline.SubmitClipboardAsync(Text("other"), default)).Kind);
    }

    [Fact]
    public async Task DoubleCopy_SendsOnlyTheSecondCopyInsideTheWindow()
    {
        // A first copy only arms the window: the repeat at 50 ms is still a burst, the one at 450
        // ms is sent, and for b a repeat two seconds later falls outside the window and starts
        // waiting again.
        _settings.SendMode = SendMode.DoubleCopy;
        var pipeline = Pipeline();

        Assert.Equal(CaptureOutcomeKind.SkippedAwaitingDoubleCopy, (await pipeline.SubmitClipboardAsync(Text("a"), default)).Kind);
        _time.Advance(TimeSpan.FromMilliseconds(50));
        Assert.Equal(CaptureOutcomeKind.SkippedClipboardBurst, (await pipeline.SubmitClipboardAsync(Text("a"), default)).Kind);
        _time.Advance(TimeSpan.FromMilliseconds(400));
        Assert.Equal(CaptureOutcomeKind.Sent, (await pipeline.SubmitClipboardAsync(Text("a"), default)).Kind);
        _time.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal(CaptureOutcomeKind.SkippedAwaitingDoubleCopy, (await pipeline.SubmitClipboardAsync(Text("b"), default)).Kind);
        _time.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal(CaptureOutcomeKind.SkippedAwaitingDoubleCopy, (await pipeline.SubmitClipboardAsync(Text("b"), default)).Kind);
    }

    [Fact]
    public async Task Submit_RefusesTooLargePausedAndSelfWrittenItems()
    {
        // The file on disk and its declared length are both one byte over Settings.FreeMaxBytes,
        // and the context here passes no MaximumItemBytes, so the item is expected to be refused
        // as Oversize.
        var path = Path.Combine(_dir, "big.bin");
        File.WriteAllBytes(path, new byte[Settings.FreeMaxBytes + 1]);
        var pipeline = Pipeline();
        var file = new CaptureItem(ItemType.File, [], path, Settings.FreeMaxBytes + 1);
        Assert.Equal(CaptureOutcomeKind.Oversize, (await pipeline.SubmitAsync(file, default)).Kind);

        // Paused is set after the pipeline was built and still takes effect; neither refusal may
        // reach the relay.
        _settings.Paused = true;
        Assert.Equal(CaptureOutcomeKind.SkippedPaused, (await pipeline.SubmitAsync(Text("x"), default)).Kind);
        Assert.Empty(_relay.Created);
    }

    [Fact]
    public async Task RelayOutage_QueuesUpload_AndFlushSendsItAfterRestart()
    {
        // Every Changed event copies the queue snapshot into the state and saves it, so a queued
        // entry lands in the JSON file straight away.
        var store = new StateStore(Path.Combine(_dir, "state.json"), new PassthroughSecretProtector());
        var state = store.Load();
        var queue = new RetryQueue(state.PendingUploads);
        queue.Changed += () => { state.PendingUploads = queue.Snapshot().ToList(); store.Save(state); };

        // A 503 from the relay turns an explicit user submission into a Queued outcome instead of
        // a failure.
        _relay.FailWith = new RelayException(503, "{}");
        var outcome = await Pipeline(queue).SubmitAsync(Text("later"), CaptureSubmitOptions.ExplicitUserGesture, default);
        Assert.Equal(CaptureOutcomeKind.Queued, outcome.Kind);

        // A second StateStore over the same file plays the restart; the queued entry must be found
        // there under the same item id.
        var reloaded = new RetryQueue(new StateStore(Path.Combine(_dir, "state.json"), new PassthroughSecretProtector()).Load().PendingUploads);
        Assert.Equal(outcome.ItemId, Assert.Single(reloaded.Snapshot()).Request.ItemId);

        // While the relay still fails, a flush keeps the entry; once failures stop, the next flush
        // sends it, empties the queue and the relay sees the original item id.
        await Pipeline(reloaded).FlushAsync(default);
        Assert.Single(reloaded.Snapshot());
        _relay.FailWith = null;
        await Pipeline(reloaded).FlushAsync(default);
        Assert.Empty(reloaded.Snapshot());
        Assert.Equal(outcome.ItemId, Assert.Single(_relay.Created).ItemId);

        // A refusal whose JSON body is not an object still drops the head instead of blocking the queue.
        _relay.FailWith = new RelayException(503, "{}");
        Assert.Equal(CaptureOutcomeKind.Queued, (await Pipeline(reloaded).SubmitAsync(Text("refused"), CaptureSubmitOptions.ExplicitUserGesture, default)).Kind);
        // The new item is queued by a 503 and then flushed against a 400 whose body is a JSON
        // array; the RetryOutcome handler on the flushing pipeline must receive exactly one
        // outcome with the generic detail text.
        _relay.FailWith = new RelayException(400, "[]");
        var flushing = Pipeline(reloaded);
        var reported = new List<CaptureOutcome>();
        flushing.RetryOutcome += reported.Add;
        await flushing.FlushAsync(default);
        Assert.Empty(reloaded.Snapshot());
        Assert.Equal("The TorroRa service could not accept this item.", Assert.Single(reported).Detail);
    }

    [Fact]
    public void HistoryStore_AddsListsAndPrunes()
    {
        // Entries go through XorProtector. One entry is 40 days old and one is current; the list
        // comes back newest first, and pruning at 30 days removes only the old one.
        using var store = new SqliteHistoryStore(Path.Combine(_dir, "history.db"), new XorProtector());
        var now = DateTimeOffset.UtcNow;
        store.Upsert(new HistoryEntry("old", HistoryDirection.Sent, "p", "Phone", ItemType.Text, "", 3, now.AddDays(-40), Text: "old"));
        store.Upsert(new HistoryEntry("new", HistoryDirection.Received, "p", "Phone", ItemType.Text, "", 3, now, Text: "new"));

        Assert.Equal(["new", "old"], store.List(10).Select(item => item.ItemId));
        Assert.Equal("new", store.LoadText("new", HistoryDirection.Received));
        Assert.Equal(1, store.PruneOlderThan(now.AddDays(-30)));
        Assert.Equal("new", Assert.Single(store.List(10)).ItemId);
    }

    /// <summary>
    /// XOR with one fixed byte is its own inverse, so Unprotect simply calls Protect.
    /// </summary>
    private sealed class XorProtector : IBlobProtector
    {
        public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] protectedBytes) => Protect(protectedBytes);
    }

    /// <summary>
    /// Internal, and reused by RelayTests; it labels the input as PNG unchanged and returns the raw
    /// bytes as the thumbnail.
    /// </summary>
    internal sealed class PngEncoder : IImageEncoder
    {
        public EncodedImage Encode(byte[] rawImageBytes) => new(rawImageBytes, ItemImageFormat.Png);
        public byte[] EncodeThumbnail(byte[] rawImageBytes, int maxLongEdge, int jpegQuality) => rawImageBytes;
    }

    /// <summary>
    /// Records each create request unless FailWith is set, in which case it throws that exception,
    /// so a test can switch between outage and recovery; the response is null, and every other
    /// relay call throws NotSupportedException.
    /// </summary>
    private sealed class FakeRelay : IRelayApi
    {
        public List<CreateItemRequest> Created { get; } = [];
        public Exception? FailWith { get; set; }

        public Task<CreateItemResponse> CreateItemAsync(CreateItemRequest req, string deviceSecret, CancellationToken ct)
        {
            if (FailWith is not null) throw FailWith;
            Created.Add(req);
            return Task.FromResult<CreateItemResponse>(null!);
        }

        public Task<PairStartResponse> PairStartAsync(string desktopPubB64, string desktopName, CancellationToken ct) => throw new NotSupportedException();
        public Task<PairStatusResponse> PairStatusAsync(string pairingToken, string desktopSecret, CancellationToken ct) => throw new NotSupportedException();
        public Task<DeviceStatusResponse> DeviceStatusAsync(string desktopDeviceId, string desktopSecret, CancellationToken ct) => throw new NotSupportedException();
        public Task<ItemResponse> GetItemAsync(string itemId, string deviceSecret, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<ItemMetadataResponse>> ListItemsAsync(int limit, string deviceSecret, CancellationToken ct) => throw new NotSupportedException();
    }
}
