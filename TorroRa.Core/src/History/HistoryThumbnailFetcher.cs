/*
 * Fills in a missing history thumbnail. It asks the relay API for an item's encrypted preview,
 * decrypts it with the item key and the item id, and checks the result with
 * HistoryThumbnailPolicy. Only then does it give the bytes to HistoryRecorder.AttachThumbnail.
 * Every failure returns false instead of throwing, so callers only need the boolean. Failures are
 * logged when a logger was supplied, apart from an empty response and cancellation by the caller's
 * own token, which return false silently.
 */
using TorroRa.Core.Crypto;
using TorroRa.Core.Model;
using TorroRa.Core.Net;

namespace TorroRa.Core.History;

/// <summary>
/// The thumbnail fallback. Most clients do not send <c>thumb_available</c>, and WAN
/// sessions skip the app thumbnail on purpose, so a history row would stay blank if
/// this PC only ever used the WebSocket preview. When an image row is recorded
/// without a thumbnail, this pulls the relay's 512px JPEG preview, decrypts it, and
/// attaches it. The images blob endpoint has no decrypt
/// path, so the same preview endpoint the windows drop list uses is the right source.
/// History never resends, so no wider thumbnail is worth waiting for here.
/// </summary>
public sealed class HistoryThumbnailFetcher
{
    private readonly IItemPreviewRelayApi _api;
    private readonly HistoryRecorder _recorder;
    /// <summary>
    /// Optional; when it is null, failures are not reported anywhere.
    /// </summary>
    private readonly Action<string>? _log;

    public HistoryThumbnailFetcher(IItemPreviewRelayApi api, HistoryRecorder recorder, Action<string>? log = null)
    {
        // The API and the recorder are required, while the logger may be left out.
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(recorder);
        _api = api;
        _recorder = recorder;
        _log = log;
    }

    /// <summary>
    /// Fetches and attaches the preview thumbnail. True when a thumbnail landed,
    /// false when the bytes failed the policy or the request did not succeed.
    /// A misbehaving relay cannot hand back anything bigger or differently shaped
    /// than <see cref="HistoryThumbnailPolicy"/> allows.
    /// </summary>
    public async Task<bool> FetchAsync(
        string itemId,
        HistoryDirection direction,
        byte[] itemKey,
        string deviceSecret,
        CancellationToken ct)
    {
        try
        {
            var response = await _api.GetItemPreviewAsync(itemId, deviceSecret, ct).ConfigureAwait(false);
            // A response without preview data is a plain miss: it returns false and writes no log
            // line.
            if (string.IsNullOrEmpty(response.PreviewB64))
            {
                return false;
            }
            // Decryption uses both the item key and the item id. Any exception it throws is caught
            // by the general handler below.
            var jpeg = PocketCrypto.DecryptWireBlob(response.PreviewB64, itemKey, itemId);
            // The policy check runs after decryption because only plaintext can be inspected.
            // Rejected bytes are never stored.
            if (!HistoryThumbnailPolicy.IsAcceptable(jpeg))
            {
                _log?.Invoke("history: preview for " + itemId + " was not a usable thumbnail");
                return false;
            }
            // The thumbnail is attached under the same item id and direction that identify the
            // history row.
            _recorder.AttachThumbnail(itemId, direction, jpeg);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the exception is not rethrown.
            _log?.Invoke("history: preview fetch for " + itemId + " failed " + ex.Message);
            return false;
        }
    }
}
