/*
 * Decides whether each captured item may go to the relay, and drains a queue of uploads that
 * failed earlier. SubmitAsync and SubmitBatchAsync first run a local preflight against the current
 * context, then go through a wrapper that turns unexpected exceptions into Failed outcomes while
 * letting caller cancellation escape. Clipboard entry points skip preflight but pass a gesture
 * check, done under a lock, that applies Everything or DoubleCopy rules. FlushAsync sends only the
 * head of the retry queue per call, behind its own gate, and reports the result through events.
 * Previews are built per item type, size-capped, then encrypted with the item key and id.
 */
using TorroRa.Core.Crypto;
using TorroRa.Core.Model;
using TorroRa.Core.Net;
using TorroRa.Core.State;
using System.Text;
using System.Text.Json;

namespace TorroRa.Core.Capture;

public sealed partial class CapturePipeline
{
    /// <summary>
    /// User-facing text for any unexpected exception; both SubmitCoreSafelyAsync and FlushAsync
    /// report it.
    /// </summary>
    public const string UnexpectedFailureDetail = "TorroRa could not send this item. Please try again.";
    public const string ConnectionFailureDetail = "TorroRa could not connect.";
    /// <summary>
    /// After this long without a file thumbnail, the file gets no preview rather than delaying the
    /// send.
    /// </summary>
    private static readonly TimeSpan FilePreviewTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// In Everything mode, an identical hash inside this window is a burst: accepted at t=0, the
    /// same hash at 0.8 s is skipped, while at 1.0 s it passes because the check is strictly less
    /// than.
    /// </summary>
    public static readonly TimeSpan EverythingRepeatWindow = TimeSpan.FromMilliseconds(1000);
    /// <summary>
    /// Counts UTF-16 chars (string length), not bytes.
    /// </summary>
    private const int PreviewMaxChars = 120;
    private const int ImagePreviewMaxLongEdge = 320;
    private const int ImagePreviewJpegQuality = 60;
    /// <summary>
    /// Image and file thumbnails that are empty or larger than this are not used as they are.
    /// </summary>
    private const int ImagePreviewMaxBytes = 60_000;
    /// <summary>
    /// Image previews fall back to this short text when the thumbnail fails or is out of bounds;
    /// file previews have no fallback.
    /// </summary>
    private static readonly byte[] ImagePreviewFallback = Encoding.UTF8.GetBytes("Image");
    private readonly IRelayApi _api;
    private readonly DedupCache _dedup;
    private readonly RateLimiter _rate;
    private readonly IImageEncoder _imageEncoder;
    private readonly IFileThumbnailProvider? _fileThumbnailProvider;
    private readonly RetryQueue _retryQueue;
    private readonly OneShotContentSuppressor _selfWrittenSuppressor;
    /// <summary>
    /// Called anew on every check; a null result means the device is not paired.
    /// </summary>
    private readonly Func<CaptureContext?> _contextProvider;
    private readonly DoubleCopyDetector _doubleCopyDetector;
    private readonly TimeProvider _time;
    private readonly Func<IChunkedRelayApi, Transfers.ChunkedFileUploader> _chunkedUploaderFactory;
    private readonly Transfers.IChunkedUploadSessionStore? _uploadSessions;
    /// <summary>
    /// Guards _doubleCopyDetector, _lastClipboardSendMode and the two Everything fields, which
    /// GetClipboardRejection and the reset and record methods all touch.
    /// </summary>
    private readonly object _clipboardGestureGate = new();
    /// <summary>
    /// Serializes batches so items from two concurrent batches never interleave.
    /// </summary>
    private readonly SemaphoreSlim _batchGate = new(1, 1);
    /// <summary>
    /// Lets only one flush run, so the queue head is never sent twice at once.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// A change of mode between checks clears all gesture state.
    /// </summary>
    private SendMode? _lastClipboardSendMode;
    private string? _lastAcceptedEverythingHash;
    private DateTimeOffset _lastAcceptedEverythingAt;
    public CapturePipeline(
        IRelayApi api,
        DedupCache dedup,
        RateLimiter rate,
        IImageEncoder imageEncoder,
        RetryQueue retryQueue,
        OneShotContentSuppressor selfWrittenSuppressor,
        Func<CaptureContext?> contextProvider,
        TimeProvider? timeProvider = null,
        IFileThumbnailProvider? fileThumbnailProvider = null,
        Func<IChunkedRelayApi, Transfers.ChunkedFileUploader>? chunkedUploaderFactory = null,
        Transfers.IChunkedUploadSessionStore? chunkedUploadSessionStore = null)
    {
        _api = api;
        _dedup = dedup;
        _rate = rate;
        _imageEncoder = imageEncoder;
        _fileThumbnailProvider = fileThumbnailProvider;
        _retryQueue = retryQueue;
        _selfWrittenSuppressor = selfWrittenSuppressor;
        _contextProvider = contextProvider;
        _time = timeProvider ?? TimeProvider.System;
        _uploadSessions = chunkedUploadSessionStore;
        // The default lambda reads _uploadSessions when invoked, so it passes the store assigned
        // on the line above.
        _chunkedUploaderFactory = chunkedUploaderFactory
            ?? (relay => new Transfers.ChunkedFileUploader(relay, null, _uploadSessions));
        // The detector shares _time, so its timing follows the same clock as the Everything
        // window.
        _doubleCopyDetector = new DoubleCopyDetector(_time);
    }

    public event Action<Net.CreateItemRequest>? ItemSent;
    public event Action<Transfers.SentTransfer>? ItemTransferSent;
    public event Action<Transfers.ChunkedTransferProgress>? ChunkedTransferProgress;
    /// <summary>
    /// FlushAsync raises this for each queued item it sends or gives up on.
    /// </summary>
    public event Action<CaptureOutcome>? RetryOutcome;

    public Task<CaptureOutcome> SubmitAsync(CaptureItem item, CancellationToken ct)
    {
        return SubmitAsync(item, default, ct);
    }

    public Task<CaptureOutcome> SubmitAsync(CaptureItem item, CaptureSubmitOptions options, CancellationToken ct = default)
    {
        // A locally rejected item is never submitted, so its suppression entry is consumed here
        // and the outcome returns synchronously without any network call.
        if (PreflightDeclaredSize(item) is { } localSkip)
        {
            ReleaseSuppression(item);
            return Task.FromResult(localSkip);
        }

        // No gesture check on this path; dedup can be turned off through options.
        return SubmitCoreSafelyAsync(
            item,
            waitForRateLimit: options.WaitForRateLimit,
            applyClipboardGesture: false,
            keyboardDoubleCopyCompleted: null,
            applyDedup: !options.BypassDedup,
            ct);
    }

    /// <summary>
    /// Rolls back pasteboard-race suppression for an item the caller is not submitting.
    /// </summary>
    public void ReleaseSuppression(CaptureItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Consumes the entry only when its content matches this item.
        _selfWrittenSuppressor.ConsumeIfMatches(item);
    }

    public Task<CaptureOutcome> SubmitClipboardAsync(CaptureItem item, CancellationToken ct)
    {
        // Clipboard path: no preflight, no waiting on the rate limiter, and in DoubleCopy mode the
        // detector decides.
        return SubmitCoreSafelyAsync(
            item,
            waitForRateLimit: false,
            applyClipboardGesture: true,
            keyboardDoubleCopyCompleted: null,
            applyDedup: true,
            ct);
    }

    public Task<CaptureOutcome> SubmitKeyboardMonitoredClipboardAsync(
        CaptureItem item,
        bool doubleCopyGestureCompleted,
        CancellationToken ct)
    {
        // The keyboard monitor reports whether the double copy finished; in DoubleCopy mode that
        // value replaces the detector.
        return SubmitCoreSafelyAsync(
            item,
            waitForRateLimit: false,
            applyClipboardGesture: true,
            keyboardDoubleCopyCompleted: doubleCopyGestureCompleted,
            applyDedup: true,
            ct);
    }

    /// <summary>
    /// Clears clipboard gesture state without touching shared dedup state.
    /// </summary>
    public void ResetClipboardGesture()
    {
        // The dedup cache is left alone, so content already sent stays deduplicated.
        lock (_clipboardGestureGate)
        {
            _doubleCopyDetector.Reset();
            _lastClipboardSendMode = null;
            _lastAcceptedEverythingHash = null;
            _lastAcceptedEverythingAt = default;
        }
    }

    public Task<IReadOnlyList<CaptureOutcome>> SubmitBatchAsync(IReadOnlyList<CaptureItem> items, CancellationToken ct)
    {
        return SubmitBatchAsync(items, default, ct);
    }

    public async Task<IReadOnlyList<CaptureOutcome>> SubmitBatchAsync(
        IReadOnlyList<CaptureItem> items,
        CaptureSubmitOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Index-aligned with items; null means the item goes on to submission.
        var preflight = new CaptureOutcome?[items.Count];
        // Starts false for an empty list, so an empty batch takes the gate and returns an empty
        // list.
        var allPreflightSkipped = items.Count > 0;
        for (var index = 0; index < items.Count; index++)
        {
            preflight[index] = PreflightDeclaredSize(items[index]);
            if (preflight[index] is not null)
            {
                ReleaseSuppression(items[index]);
            }

            allPreflightSkipped &= preflight[index] is not null;
        }

        // When every item is skipped locally, the batch returns without waiting on another batch.
        if (allPreflightSkipped)
        {
            return preflight
                .Select(outcome => outcome!)
                .ToArray();
        }

        // Taken only after preflight, so local skips never queue behind another batch.
        await _batchGate.WaitAsync(ct);
        try
        {
            var outcomes = new List<CaptureOutcome>(items.Count);
            for (var index = 0; index < items.Count; index++)
            {
                if (preflight[index] is { } localSkip)
                {
                    outcomes.Add(localSkip);
                    continue;
                }

                // Items are awaited one at a time in order, waiting out the rate limit; a failure
                // becomes that item's Failed outcome, while caller cancellation throws and drops
                // the rest.
                outcomes.Add(await SubmitCoreSafelyAsync(
                    items[index],
                    waitForRateLimit: true,
                    applyClipboardGesture: false,
                    keyboardDoubleCopyCompleted: null,
                    applyDedup: !options.BypassDedup,
                    ct));
            }

            return outcomes;
        }
        finally
        {
            _batchGate.Release();
        }
    }

    public CaptureOutcome? PreflightDeclaredSize(CaptureItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var context = _contextProvider();
        // Checks run in a fixed order: an image sent while paused and in text-only mode reports
        // SkippedPaused, not SkippedTextOnly.
        if (context is null)
        {
            return new CaptureOutcome(CaptureOutcomeKind.SkippedUnpaired, null, 0, null);
        }

        if (context.Settings.Paused)
        {
            return new CaptureOutcome(CaptureOutcomeKind.SkippedPaused, null, 0, null);
        }

        if (context.Settings.TextOnly && item.Type is not (ItemType.Text or ItemType.Link))
        {
            return new CaptureOutcome(CaptureOutcomeKind.SkippedTextOnly, null, 0, null);
        }

        // Images bypass the declared-size check here.
        if (item.Type == ItemType.Image)
        {
            return null;
        }

        // A file too big to relay is never sent; its contents are never read.
        if (item.SizeBytes > context.EffectiveMaxBytes)
        {
            // The comparison is strict, so a file of exactly EffectiveMaxBytes passes.
            return new CaptureOutcome(CaptureOutcomeKind.Oversize, null, item.SizeBytes, null);
        }

        return null;
    }

    private async Task<CaptureOutcome> SubmitCoreSafelyAsync(
        CaptureItem item,
        bool waitForRateLimit,
        bool applyClipboardGesture,
        bool? keyboardDoubleCopyCompleted,
        bool applyDedup,
        CancellationToken ct)
    {
        try
        {
            return await SubmitCoreAsync(
                item,
                waitForRateLimit,
                applyClipboardGesture,
                keyboardDoubleCopyCompleted,
                applyDedup,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // No item id is reported, since none is known here.
            return new CaptureOutcome(
                CaptureOutcomeKind.Failed,
                null,
                item.SizeBytes,
                UnexpectedFailureDetail);
        }
    }

    /// <summary>
    /// Prefers a non-blank string "detail" from a JSON object body; any other body or a missing or
    /// blank detail falls back to the status code, e.g. 503 with an HTML body yields the unavailable
    /// message and 404 yields the generic one.
    /// </summary>
    private static string RelayFailureDetail(RelayException error)
    {
        try
        {
            using var document = JsonDocument.Parse(error.Body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("detail", out var detail) &&
                detail.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(detail.GetString()))
            {
                return detail.GetString()!;
            }
        }
        catch (JsonException)
        {
        }

        return error.StatusCode switch
        {
            413 => "The TorroRa service says this item is too large.",
            429 => "The TorroRa service asked you to wait before sending again.",
            >= 500 => "The TorroRa service is temporarily unavailable.",
            _ => "The TorroRa service could not accept this item.",
        };
    }

    /// <summary>
    /// Returns null to accept the item, otherwise the reason to skip it.
    /// </summary>
    private CaptureOutcomeKind? GetClipboardRejection(
        string hash,
        SendMode sendMode,
        bool? keyboardDoubleCopyCompleted)
    {
        lock (_clipboardGestureGate)
        {
            // Clears a half-finished gesture so it cannot complete under a new mode.
            if (_lastClipboardSendMode != sendMode)
            {
                _doubleCopyDetector.Reset();
                _lastClipboardSendMode = sendMode;
                _lastAcceptedEverythingHash = null;
                _lastAcceptedEverythingAt = default;
            }

            if (sendMode == SendMode.Everything)
            {
                var now = _time.GetUtcNow();
                // A negative elapsed time, as when the clock goes backward, disables the window; a
                // rejected repeat does not refresh the timestamp.
                if (_lastAcceptedEverythingHash is { } previous &&
                    string.Equals(previous, hash, StringComparison.Ordinal) &&
                    now - _lastAcceptedEverythingAt is { Ticks: >= 0 } elapsed &&
                    elapsed < EverythingRepeatWindow)
                {
                    return CaptureOutcomeKind.SkippedClipboardBurst;
                }

                return null;
            }

            // Any mode besides Everything and DoubleCopy rejects every clipboard item as awaiting
            // a double copy.
            if (sendMode != SendMode.DoubleCopy)
            {
                return CaptureOutcomeKind.SkippedAwaitingDoubleCopy;
            }

            // When the keyboard monitor answers, the detector is not fed this hash at all.
            if (keyboardDoubleCopyCompleted is { } keyCompleted)
            {
                return keyCompleted ? null : CaptureOutcomeKind.SkippedAwaitingDoubleCopy;
            }

            return _doubleCopyDetector.Observe(hash) switch
            {
                DoubleCopyDecision.BurstMerged => CaptureOutcomeKind.SkippedClipboardBurst,
                DoubleCopyDecision.Completed => null,
                _ => CaptureOutcomeKind.SkippedAwaitingDoubleCopy,
            };
        }
    }

    /// <summary>
    /// Stamps the hash and time that GetClipboardRejection compares against in Everything mode,
    /// under the same lock.
    /// </summary>
    private void RecordAcceptedEverythingSend(string hash)
    {
        lock (_clipboardGestureGate)
        {
            _lastAcceptedEverythingHash = hash;
            _lastAcceptedEverythingAt = _time.GetUtcNow();
        }
    }

    /// <summary>
    /// Each call tries only the head. A 5xx, HttpRequestException or a TaskCanceledException not
    /// from the caller keeps the head with Attempt incremented and stops; other relay errors and
    /// unexpected exceptions drop it and report Failed. Catch order matters: the 5xx filter
    /// precedes the general RelayException, and caller cancellation is rethrown before the
    /// TaskCanceledException catch, leaving the head untouched.
    /// </summary>
    public async Task FlushAsync(CancellationToken ct)
    {
        await _flushGate.WaitAsync(ct);
        try
        {
            if (!_retryQueue.TryPeek(out var upload))
            {
                return;
            }

            try
            {
                await _api.CreateItemAsync(upload.Request, upload.DeviceSecret, ct);
            }
            catch (RelayException error) when (error.StatusCode >= 500)
            {
                // The peeked entry is passed so the replacement targets that exact head.
                _retryQueue.TryReplaceHead(upload, upload with { Attempt = upload.Attempt + 1 });
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                _retryQueue.TryReplaceHead(upload, upload with { Attempt = upload.Attempt + 1 });
                return;
            }
            catch (RelayException error)
            {
                RetryOutcome?.Invoke(new CaptureOutcome(
                    CaptureOutcomeKind.Failed,
                    upload.Request.ItemId,
                    upload.Request.SizeBytes,
                    RelayFailureDetail(error)));
                _retryQueue.TryRemoveHead(upload);
                return;
            }
            catch (Exception)
            {
                RetryOutcome?.Invoke(new CaptureOutcome(
                    CaptureOutcomeKind.Failed,
                    upload.Request.ItemId,
                    upload.Request.SizeBytes,
                    UnexpectedFailureDetail));
                _retryQueue.TryRemoveHead(upload);
                return;
            }

            // Success events fire before the head is removed.
            ItemSent?.Invoke(upload.Request);
            ItemTransferSent?.Invoke(BuildQueuedTransfer(upload.Request));
            RetryOutcome?.Invoke(new CaptureOutcome(
                CaptureOutcomeKind.Sent,
                upload.Request.ItemId,
                upload.Request.SizeBytes,
                null));
            // The head leaves the queue only after the relay accepted it.
            _retryQueue.TryRemoveHead(upload);
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// Rebuilds the plaintext view of a queued request by decrypting with the current context's
    /// key; any failure, or no context, leaves those fields null so the event still fires.
    /// </summary>
    private Transfers.SentTransfer BuildQueuedTransfer(CreateItemRequest request)
    {
        string? plainText = null;
        byte[]? thumbnail = null;
        byte[]? plainImage = null;
        try
        {
            var context = _contextProvider();
            if (context is not null)
            {
                var type = Model.ItemTypeExtensions.FromWire(request.Type);
                // Text and links are decoded as UTF-8, images keep raw bytes, files carry no body
                // plaintext.
                if (type is ItemType.Text or ItemType.Link)
                {
                    plainText = Encoding.UTF8.GetString(PocketCrypto.DecryptWireBlob(
                        request.BodyB64, context.ItemKey, request.ItemId));
                }
                else if (type == ItemType.Image)
                {
                    plainImage = PocketCrypto.DecryptWireBlob(
                        request.BodyB64, context.ItemKey, request.ItemId);
                }

                if (request.PreviewB64 is not null)
                {
                    // A decrypted preview is kept only as an image or file thumbnail that passes
                    // the history policy; text previews are dropped.
                    thumbnail = HistoryThumbnail(type, PocketCrypto.DecryptWireBlob(
                        request.PreviewB64, context.ItemKey, request.ItemId));
                }
            }
        }
        catch (Exception)
        {
        }

        return new Transfers.SentTransfer(
            request.ItemId, request.Type, request.Filename, request.SizeBytes,
            false, plainText, thumbnail, null, plainImage);
    }

    private static byte[]? HistoryThumbnail(ItemType type, byte[] previewPlaintext)
    {
        return type is ItemType.Image or ItemType.File
               && History.HistoryThumbnailPolicy.IsAcceptable(previewPlaintext)
            ? previewPlaintext
            : null;
    }

    /// <summary>
    /// Text is cut to 120 chars, e.g. a 300-char text keeps its first 120. Images always get a
    /// preview, using the fallback when encoding fails. Files get one only with a provider and a
    /// source path, within two seconds. The plaintext is encrypted with the same key and item id as
    /// the body.
    /// </summary>
    private async Task<PreparedPreview> BuildPreviewAsync(
        CaptureItem item,
        byte[] itemKey,
        string itemId,
        CancellationToken ct)
    {
        byte[] plaintext;
        if (item.Type is ItemType.Text or ItemType.Link)
        {
            var text = Encoding.UTF8.GetString(item.Content);
            var preview = text.Length <= PreviewMaxChars ? text : text[..PreviewMaxChars];
            plaintext = Encoding.UTF8.GetBytes(preview);
        }
        else if (item.Type == ItemType.Image)
        {
            try
            {
                var encoded = _imageEncoder.EncodeThumbnail(
                    item.Content,
                    ImagePreviewMaxLongEdge,
                    ImagePreviewJpegQuality);
                plaintext = encoded.Length > 0 && encoded.Length <= ImagePreviewMaxBytes
                    ? encoded
                    : ImagePreviewFallback;
            }
            catch (Exception)
            {
                plaintext = ImagePreviewFallback;
            }
        }
        else if (item.Type == ItemType.File
                 && _fileThumbnailProvider is not null
                 && !string.IsNullOrWhiteSpace(item.SourcePath))
        {
            byte[]? encoded;
            try
            {
                // The linked token lets the provider stop itself; WaitAsync bounds the wait even
                // if the provider ignores the token.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(FilePreviewTimeout);
                encoded = await _fileThumbnailProvider
                    .GetThumbnailAsync(
                        item.SourcePath!,
                        ImagePreviewMaxLongEdge,
                        ImagePreviewJpegQuality,
                        timeoutCts.Token)
                    .WaitAsync(FilePreviewTimeout, ct);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return PreparedPreview.None;
            }
            catch (TimeoutException)
            {
                return PreparedPreview.None;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return PreparedPreview.None;
            }

            // Null, empty or oversize thumbnails mean no preview, with no text fallback.
            if (encoded is null || encoded.Length <= 0 || encoded.Length > ImagePreviewMaxBytes)
            {
                return PreparedPreview.None;
            }

            plaintext = encoded;
        }
        else
        {
            return PreparedPreview.None;
        }

        var encrypted = PocketCrypto.EncryptToWireBlob(plaintext, itemKey, itemId);
        return new PreparedPreview(plaintext, encrypted);
    }

    private void OnChunkedTransferProgress(Transfers.ChunkedTransferProgress update)
    {
        ChunkedTransferProgress?.Invoke(update);
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, Report invokes the callback synchronously on the reporting thread
    /// without capturing a synchronization context.
    /// </summary>
    private sealed class CallbackProgress<T> : IProgress<T>
    {
        private readonly Action<T> _callback;

        public CallbackProgress(Action<T> callback)
        {
            _callback = callback;
        }

        public void Report(T value)
        {
            _callback(value);
        }
    }

    private readonly record struct PreparedPreview(byte[]? Plaintext, string? Encrypted)
    {
        /// <summary>
        /// Both parts null means the request carries no preview.
        /// </summary>
        public static PreparedPreview None { get; } = new(null, null);
    }

    /// <summary>
    /// Opens with FileShare.Read so others can read but not write while sending, and checks the
    /// length against the expected size; a mismatch disposes the stream and throws, so a file that
    /// changed after capture is not sent.
    /// </summary>
    private static FileStream OpenFile(string path, long expectedLength)
    {
        var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65_536,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (stream.Length == expectedLength)
        {
            return stream;
        }

        stream.Dispose();
        throw new IOException("File size changed before it could be sent.");
    }
}
