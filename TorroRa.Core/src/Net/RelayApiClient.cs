/*
 * Wraps the relay's HTTP API for a desktop device: pairing, device and account status, item
 * creation, chunked upload and download, presigned chunk transfer, item lookup, preview and
 * listing. Each relay call builds an HttpRequestMessage with a relative path and, except the
 * pairing start, adds the device secret as a bearer token through Authorize. Most calls then go
 * through one of three send helpers that throw RelayException on a non-success status. Chunk
 * uploads, the finish step, presigning and upload-state calls also carry the session id from the
 * begin step in X-Upload-Session. Presigned PUTs and redirected downloads go to a storage URL
 * without the bearer token.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TorroRa.Core.Net;

public sealed class RelayApiClient : IRelayApi, IChunkedRelayApi, IAccountRelayApi, IItemHistoryRelayApi,
    IItemPreviewRelayApi, IPresignedTransferApi
{
    /// <summary>
    /// Injected client that this class never disposes; relative request paths resolve against its
    /// base address.
    /// </summary>
    private readonly HttpClient _http;

    public RelayApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Web defaults give case-insensitive, camelCase matching, used only when SendAsync parses
    /// responses; request bodies built with JsonContent.Create do not receive these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<PairStartResponse> PairStartAsync(string desktopPubB64, string desktopName, CancellationToken ct)
    {
        // No bearer header here, because the desktop secret used by later calls comes back in
        // PairStartResponse.
        using var msg = new HttpRequestMessage(HttpMethod.Post, "/v1/pair/start")
            { Content = JsonContent.Create(new PairStartRequest(desktopPubB64, desktopName)) };
        return await SendAsync<PairStartResponse>(msg, ct);
    }

    public async Task<PairStatusResponse> PairStatusAsync(string pairingToken, string desktopSecret, CancellationToken ct)
    {
        // EscapeDataString keeps a token containing characters such as '/' or '?' inside one path
        // segment.
        using var msg = new HttpRequestMessage(HttpMethod.Get, "/v1/pair/status/" + Uri.EscapeDataString(pairingToken));
        Authorize(msg, desktopSecret);
        return await SendAsync<PairStatusResponse>(msg, ct);
    }

    public async Task<DeviceStatusResponse> DeviceStatusAsync(string desktopDeviceId, string desktopSecret, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Get, "/v1/devices/" + Uri.EscapeDataString(desktopDeviceId) + "/status");
        Authorize(msg, desktopSecret);
        return await SendAsync<DeviceStatusResponse>(msg, ct);
    }

    public async Task<AccountStatusResponse> AccountStatusAsync(string deviceSecret, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Get, "/v1/account");
        Authorize(msg, deviceSecret);
        return await SendAsync<AccountStatusResponse>(msg, ct);
    }

    public async Task<CreateItemResponse> CreateItemAsync(CreateItemRequest req, string deviceSecret, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, "/v1/items") { Content = JsonContent.Create(req) };
        Authorize(msg, deviceSecret);
        return await SendAsync<CreateItemResponse>(msg, ct);
    }

    public async Task<BeginChunkedUploadResponse> BeginChunkedUploadAsync(
        BeginChunkedUploadRequest request, string deviceSecret, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, "/v1/items/chunked/begin")
            { Content = JsonContent.Create(request) };
        Authorize(msg, deviceSecret);
        return await SendAsync<BeginChunkedUploadResponse>(msg, ct);
    }

    public async Task UploadItemChunkAsync(
        string itemId, int index, Stream encryptedBody, long contentLength, string uploadSessionId,
        string deviceSecret, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(encryptedBody);
        // Disposing msg at the end disposes this content and, with it, encryptedBody, so the
        // caller hands the stream over and should not reuse it.
        var content = new StreamContent(encryptedBody);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length comes from the caller rather than the stream, so it must equal the number of
        // bytes encryptedBody yields.
        content.Headers.ContentLength = contentLength;
        using var msg = new HttpRequestMessage(HttpMethod.Put, $"/v1/items/{Uri.EscapeDataString(itemId)}/chunks/{index}")
            { Content = content };
        Authorize(msg, deviceSecret);
        msg.Headers.Add("X-Upload-Session", uploadSessionId);
        // Only headers are awaited; the body is read only on failure, to go into the exception.
        await SendNoContentAsync(msg, ct);
    }

    public async Task<CreateItemResponse> FinishChunkedUploadAsync(
        string itemId, string uploadSessionId, string deviceSecret, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, "/v1/items/" + Uri.EscapeDataString(itemId) + "/finish");
        Authorize(msg, deviceSecret);
        msg.Headers.Add("X-Upload-Session", uploadSessionId);
        return await SendAsync<CreateItemResponse>(msg, ct);
    }

    public async Task DownloadItemChunkAsync(
        string itemId, int index, Stream destination, string deviceSecret, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);
        using var msg = new HttpRequestMessage(HttpMethod.Get, $"/v1/items/{Uri.EscapeDataString(itemId)}/chunks/{index}");
        Authorize(msg, deviceSecret);
        // ResponseHeadersRead lets the chunk body stream into destination without buffering the
        // whole response; on failure the error body is read in full for the exception.
        using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            string errBody = await response.Content.ReadAsStringAsync(ct);
            throw new RelayException((int)response.StatusCode, errBody);
        }
        await response.Content.CopyToAsync(destination, ct);
    }

    public async Task<PresignedChunkBatch> PresignChunksAsync(
        string itemId, IReadOnlyList<ChunkChecksumRegistration> chunks, string uploadSessionId,
        string deviceSecret, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        // The request JSON is built from the chunk checksum registrations by
        // PresignedTransferContract, and the raw response string goes back to it for parsing
        // instead of through the Json options.
        using var msg = new HttpRequestMessage(HttpMethod.Post, PresignedTransferContract.PresignPath(itemId))
        {
            Content = new StringContent(
                PresignedTransferContract.BuildPresignRequestJson(chunks), Encoding.UTF8, "application/json")
        };
        Authorize(msg, deviceSecret);
        msg.Headers.Add("X-Upload-Session", uploadSessionId);
        var body = await SendForBodyAsync(msg, ct);
        return PresignedTransferContract.ParsePresignResponse(body);
    }

    public async Task<UploadStateSnapshot> GetUploadStateAsync(
        string itemId, string uploadSessionId, string deviceSecret, CancellationToken ct,
        IReadOnlyCollection<int>? presignIndexes = null)
    {
        // presignIndexes is optional and handed to the path builder; null leaves that choice to
        // PresignedTransferContract.
        using var msg = new HttpRequestMessage(HttpMethod.Get,
            PresignedTransferContract.UploadStatePath(itemId, presignIndexes));
        Authorize(msg, deviceSecret);
        msg.Headers.Add("X-Upload-Session", uploadSessionId);
        var body = await SendForBodyAsync(msg, ct);
        return PresignedTransferContract.ParseUploadStateResponse(body);
    }

    public async Task<PresignedPutResult> PutPresignedChunkAsync(
        PresignedChunkTarget target, ReadOnlyMemory<byte> wire, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        // ToArray copies the wire bytes into a new array; the length set here is checked again
        // against any signed Content-Length in ApplySignedHeaders.
        var content = new ByteArrayContent(wire.ToArray());
        content.Headers.ContentLength = wire.Length;
        using var msg = new HttpRequestMessage(HttpMethod.Put, target.Url) { Content = content };
        // No Authorize call: besides the body, the request carries only the headers signed into
        // target.
        ApplySignedHeaders(msg, content, target, wire.Length);
        using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        // Outcomes the caller can act on come back as values: 2xx gives Stored, 412 gives
        // AlreadyStored, and 401 or 403 give Expired. Any other status throws with at most 500
        // characters of body.
        if (response.IsSuccessStatusCode)
            return PresignedPutResult.Stored;
        if (response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed)
            return PresignedPutResult.AlreadyStored;
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return PresignedPutResult.Expired;
        var body = await response.Content.ReadAsStringAsync(ct);
        throw new RelayException((int)response.StatusCode, Truncate(body));
    }

    public async Task DownloadItemChunkPresignedAsync(
        string itemId, int index, Stream destination, string deviceSecret, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);
        using var msg = new HttpRequestMessage(HttpMethod.Get, PresignedTransferContract.ChunkPath(itemId, index));
        Authorize(msg, deviceSecret);
        // The Accept header asks for the presigned variant; the code handles both a redirect to
        // storage and the chunk bytes sent directly.
        msg.Headers.Accept.ParseAdd("application/vnd.torrora.presigned+json");
        using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        if (IsRedirect(response.StatusCode))
        {
            // The follow-up GET is a new message with no bearer token; if it fails, its body is
            // not read, and a fixed message goes into the exception.
            var location = ResolveRedirect(response, msg.RequestUri);
            using var follow = new HttpRequestMessage(HttpMethod.Get, location);
            using var blob = await _http.SendAsync(follow, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!blob.IsSuccessStatusCode)
                throw new RelayException((int)blob.StatusCode, "The storage service refused this download.");
            await blob.Content.CopyToAsync(destination, ct);
            return;
        }
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync(ct);
            throw new RelayException((int)response.StatusCode, errBody);
        }
        await response.Content.CopyToAsync(destination, ct);
    }

    private static bool IsRedirect(System.Net.HttpStatusCode status)
    {
        int code = (int)status;
        // Only these five statuses count; 300 and 304 fall through to the IsSuccessStatusCode
        // check and throw with the relay's body.
        return code is 301 or 302 or 303 or 307 or 308;
    }

    private static Uri ResolveRedirect(HttpResponseMessage response, Uri? requestUri)
    {
        var location = response.Headers.Location
            ?? throw new RelayException((int)response.StatusCode, "The relay redirected a chunk download without a destination.");
        // An absolute Location is used as is, and a relative one is combined with the request URI;
        // a missing Location throws before this point.
        return location.IsAbsoluteUri ? location : new Uri(requestUri!, location);
    }

    private static void ApplySignedHeaders(
        HttpRequestMessage msg, HttpContent content, PresignedChunkTarget target, long bodyLength)
    {
        // Each signed header is routed by name. Content-Length must parse and equal bodyLength:
        // signed 1024 with a 1024-byte wire passes, while 1000 throws InvalidDataException. Other
        // Content-* names replace any value on the content headers. Other names, and Content-*
        // names the content headers reject, go to the request headers, falling back to the content
        // headers if the request headers reject them.
        foreach (var (name, value) in target.Headers)
        {
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                if (!long.TryParse(value, out var signedLength) || signedLength != bodyLength)
                    throw new InvalidDataException($"Chunk {target.ChunkIndex} was signed for a different body length.");
                content.Headers.ContentLength = signedLength;
                continue;
            }
            if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
            {
                // Removing first makes the signed value replace, rather than join, a value already
                // present.
                content.Headers.Remove(name);
                if (content.Headers.TryAddWithoutValidation(name, value))
                    continue;
            }
            if (!msg.Headers.TryAddWithoutValidation(name, value))
                content.Headers.TryAddWithoutValidation(name, value);
        }
    }

    /// <summary>
    /// Caps exception text: a 1200-character error body keeps its first 500 characters, and a
    /// shorter one is kept whole.
    /// </summary>
    private static string Truncate(string body) => body.Length > 500 ? body[..500] : body;

    public async Task<ItemResponse> GetItemAsync(string itemId, string deviceSecret, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Get, "/v1/items/" + Uri.EscapeDataString(itemId));
        Authorize(msg, deviceSecret);
        return await SendAsync<ItemResponse>(msg, ct);
    }

    public async Task<ItemPreviewResponse> GetItemPreviewAsync(string itemId, string deviceSecret, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Get, "/v1/items/" + Uri.EscapeDataString(itemId) + "/preview");
        Authorize(msg, deviceSecret);
        return await SendAsync<ItemPreviewResponse>(msg, ct);
    }

    public async Task<IReadOnlyList<ItemMetadataResponse>> ListItemsAsync(int limit, string deviceSecret, CancellationToken ct)
    {
        // limit goes into the query unchecked; the JSON array response is deserialized into a
        // list.
        using var msg = new HttpRequestMessage(HttpMethod.Get, $"/v1/items?limit={limit}");
        Authorize(msg, deviceSecret);
        return await SendAsync<List<ItemMetadataResponse>>(msg, ct);
    }

    public async Task<IReadOnlyList<ItemMetadataResponse>> ListItemsSinceAsync(
        int limit, string? since, string deviceSecret, CancellationToken ct)
    {
        // Asks only for received items in ascending order; since is appended, escaped, only when
        // it is non-blank, so null, "" or "  " list from the start.
        var path = $"/v1/items?limit={limit}&received_only=true&order=asc";
        if (!string.IsNullOrWhiteSpace(since))
            path += "&since=" + Uri.EscapeDataString(since);
        using var msg = new HttpRequestMessage(HttpMethod.Get, path);
        Authorize(msg, deviceSecret);
        return await SendAsync<List<ItemMetadataResponse>>(msg, ct);
    }

    private static void Authorize(HttpRequestMessage msg, string deviceSecret)
    {
        // Bearer scheme with the raw secret; assigning Authorization replaces any earlier value on
        // this message.
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceSecret);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage msg, CancellationToken ct)
    {
        // Default completion buffers the whole response. The body is read before the status check
        // so failures carry it. A body of JSON null makes Deserialize return null and hits the
        // second throw, while malformed JSON throws JsonException from Deserialize.
        using var resp = await _http.SendAsync(msg, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new RelayException((int)resp.StatusCode, body);
        return JsonSerializer.Deserialize<T>(body, Json)
            ?? throw new RelayException((int)resp.StatusCode, "Empty/invalid JSON body");
    }

    private async Task<string> SendForBodyAsync(HttpRequestMessage msg, CancellationToken ct)
    {
        // Returns the raw body so PresignedTransferContract can parse it, instead of deserializing
        // here.
        using var response = await _http.SendAsync(msg, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new RelayException((int)response.StatusCode, body);
        return body;
    }

    private async Task SendNoContentAsync(HttpRequestMessage msg, CancellationToken ct)
    {
        using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync(ct);
        throw new RelayException((int)response.StatusCode, body);
    }
}
