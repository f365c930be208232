/*
 * The send path shared by every submit: self-written and gesture checks, dedup, rate limit, size,
 * then encryption and the relay call. Files over the single-request limit go through the chunked
 * uploader; a single request the relay cannot take right now joins the retry queue.
 */
using System.Security.Cryptography;
using TorroRa.Core.Crypto;
using TorroRa.Core.Model;
using TorroRa.Core.Net;
using TorroRa.Core.State;
using TorroRa.Core.Transfers;

namespace TorroRa.Core.Capture;

public sealed partial class CapturePipeline
{
    private async Task<CaptureOutcome> SubmitCoreAsync(
        CaptureItem item,
        bool waitForRateLimit,
        bool applyClipboardGesture,
        bool? keyboardDoubleCopyCompleted,
        bool applyDedup,
        CancellationToken ct)
    {
        if (_selfWrittenSuppressor.ConsumeIfMatches(item))
        {
            return new CaptureOutcome(CaptureOutcomeKind.SkippedSelfWritten, null, item.SizeBytes, null);
        }

        if (PreflightDeclaredSize(item) is { } skip)
        {
            return skip;
        }

        var context = _contextProvider()!;
        var hash = ContentHash(item);
        var sendMode = context.Settings.SendMode;
        if (applyClipboardGesture && GetClipboardRejection(hash, sendMode, keyboardDoubleCopyCompleted) is { } rejection)
        {
            return new CaptureOutcome(rejection, null, item.SizeBytes, null);
        }

        if (applyDedup && _dedup.IsDuplicate(hash))
        {
            return new CaptureOutcome(CaptureOutcomeKind.SkippedDuplicate, null, item.SizeBytes, null);
        }

        if (waitForRateLimit)
        {
            await _rate.WaitAsync(ct).ConfigureAwait(false);
        }
        else if (!_rate.TryAcquire())
        {
            return new CaptureOutcome(CaptureOutcomeKind.SkippedRateLimited, null, item.SizeBytes, null);
        }

        var body = item.Content;
        var filename = "";
        if (item.Type == ItemType.Image)
        {
            var encoded = _imageEncoder.Encode(item.Content);
            body = encoded.Bytes;
            filename = encoded.Format == ItemImageFormat.Png ? "image.png" : "image.jpg";
            if (body.Length > context.EffectiveMaxBytes)
            {
                return new CaptureOutcome(CaptureOutcomeKind.Oversize, null, body.Length, null);
            }
        }
        else if (item.Type == ItemType.File)
        {
            filename = Path.GetFileName(item.SourcePath!);
        }

        var itemId = Guid.NewGuid().ToString("N");
        if (item.Type == ItemType.File && item.SizeBytes > ChunkedTransferProtocol.LegacyMaxPlaintextBytes
            && _api is IChunkedRelayApi chunkedApi)
        {
            return await SendChunkedAsync(item, chunkedApi, context, filename, hash, ct).ConfigureAwait(false);
        }

        if (item.Type == ItemType.File)
        {
            using var file = OpenFile(item.SourcePath!, item.SizeBytes);
            body = new byte[item.SizeBytes];
            var read = 0;
            while (read < body.Length)
            {
                var count = await file.ReadAsync(body, read, body.Length - read, ct).ConfigureAwait(false);
                if (count == 0) throw new IOException("File ended before it could be sent.");
                read += count;
            }
        }

        var preview = await BuildPreviewAsync(item, context.ItemKey, itemId, ct).ConfigureAwait(false);
        var request = new CreateItemRequest(
            itemId,
            item.Type.ToWire(),
            filename,
            body.Length,
            preview.Encrypted ?? "",
            PocketCrypto.EncryptToWireBlob(body, context.ItemKey, itemId));
        try
        {
            await _api.CreateItemAsync(request, context.DeviceSecret, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException
                                      || error is RelayException { StatusCode: >= 500 })
        {
            _retryQueue.Enqueue(new QueuedUpload(request, context.DeviceSecret, 1));
            return new CaptureOutcome(CaptureOutcomeKind.Queued, itemId, body.Length, null);
        }
        catch (RelayException error)
        {
            return new CaptureOutcome(CaptureOutcomeKind.Failed, itemId, body.Length, RelayFailureDetail(error));
        }

        RecordSent(hash, sendMode, applyClipboardGesture);
        ItemSent?.Invoke(request);
        var text = item.Type is ItemType.Text or ItemType.Link ? System.Text.Encoding.UTF8.GetString(body) : null;
        ItemTransferSent?.Invoke(new SentTransfer(
            itemId, request.Type, filename, body.Length, false, text,
            preview.Plaintext is { } plain ? HistoryThumbnail(item.Type, plain) : null,
            item.SourcePath, item.Type == ItemType.Image ? body : null));
        return new CaptureOutcome(CaptureOutcomeKind.Sent, itemId, body.Length, null);
    }

    private async Task<CaptureOutcome> SendChunkedAsync(
        CaptureItem item,
        IChunkedRelayApi chunkedApi,
        CaptureContext context,
        string filename,
        string hash,
        CancellationToken ct)
    {
        var source = ChunkedUploadSource.ForFile(item.SourcePath!);
        var itemId = ChunkedFileUploader.ResumableItemId(_uploadSessions, source, item.SizeBytes)
                     ?? Guid.NewGuid().ToString();
        var preview = await BuildPreviewAsync(item, context.ItemKey, itemId, ct).ConfigureAwait(false);
        try
        {
            using var file = OpenFile(item.SourcePath!, item.SizeBytes);
            await _chunkedUploaderFactory(chunkedApi).UploadAsync(
                file, item.SizeBytes, itemId, filename, preview.Encrypted, context.ItemKey,
                context.DeviceSecret, new CallbackProgress<ChunkedTransferProgress>(OnChunkedTransferProgress),
                ct, source).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (RelayException error)
        {
            return new CaptureOutcome(CaptureOutcomeKind.Failed, itemId, item.SizeBytes, RelayFailureDetail(error));
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            return new CaptureOutcome(CaptureOutcomeKind.Failed, itemId, item.SizeBytes, ConnectionFailureDetail);
        }

        RecordSent(hash, context.Settings.SendMode, applyClipboardGesture: false);
        ItemTransferSent?.Invoke(new SentTransfer(
            itemId, ItemType.File.ToWire(), filename, item.SizeBytes, true, null,
            preview.Plaintext is { } plain ? HistoryThumbnail(ItemType.File, plain) : null, item.SourcePath));
        return new CaptureOutcome(CaptureOutcomeKind.Sent, itemId, item.SizeBytes, null);
    }

    private void RecordSent(string hash, SendMode sendMode, bool applyClipboardGesture)
    {
        _dedup.Remember(hash);
        if (applyClipboardGesture && sendMode == SendMode.Everything)
        {
            RecordAcceptedEverythingSend(hash);
        }
    }

    /// <summary>Files are known by path and size, since their bytes are read only when sent.</summary>
    private static string ContentHash(CaptureItem item)
    {
        return item.Type == ItemType.File && item.SourcePath is { } path
            ? "file:" + Path.GetFullPath(path) + ":" + item.SizeBytes
            : OneShotContentSuppressor.Hash(item.Content);
    }
}
