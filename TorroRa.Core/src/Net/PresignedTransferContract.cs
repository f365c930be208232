/*
 * Builds the relay request paths and the presign request body for chunk uploads, and turns the
 * relay's presign and upload-state JSON into the records above. Each parse goes through Parse,
 * which reports malformed JSON as InvalidDataException, then RequireAgreedChecksum, then readers
 * that look up fields through TryGet. TryGet takes the first name that is present from a list of
 * accepted names. Targets may arrive as an array of objects that carry their own index, or as an
 * object keyed by index strings. Index lists accept bare numbers or objects. Entries that do not
 * fit are skipped without failing the whole response.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorroRa.Core.Net;

/// <summary>
/// One chunk's upload target parsed from a presign or upload-state response.
/// The relay hands these out so the client can PUT straight at storage.
/// </summary>
public sealed record PresignedChunkTarget(
    int ChunkIndex,
    Uri Url,
    IReadOnlyList<KeyValuePair<string, string>> Headers,
    string? ExpiresAt = null);

/// <summary>
/// A presign response: where each chunk may be uploaded, which chunks the relay
/// already holds, and the generation that identifies this upload across attempts.
/// </summary>
public sealed record PresignedChunkBatch(
    string UploadGeneration,
    IReadOnlyDictionary<int, PresignedChunkTarget> Targets,
    IReadOnlyCollection<int> Confirmed);

/// <summary>
/// The relay's reconciled view of an upload: confirmed, missing and unregistered chunks,
/// with the targets it returned.
/// </summary>
public sealed record UploadStateSnapshot(
    string UploadGeneration,
    IReadOnlyCollection<int> ConfirmedChunks,
    IReadOnlyDictionary<int, PresignedChunkTarget> Targets,
    IReadOnlyCollection<int> MissingChunks,
    IReadOnlyCollection<int> UnregisteredChunks,
    string? ItemId = null,
    string? UploadSessionId = null,
    long? TotalSizeBytes = null,
    int? ChunkCount = null,
    int? ChunkPlaintextBytes = null,
    int? ChunkVersion = null,
    string? Kind = null,
    string? Filename = null)
{
    /// <summary>
    /// Missing chunks that are not listed as unregistered.
    /// </summary>
    public IReadOnlyCollection<int> RegisteredMissingChunks =>
        MissingChunks.Where(index => !UnregisteredChunks.Contains(index)).ToList();
}

/// <summary>
/// The wire shapes this client uses to discover its own upload state.
///
/// Response shapes are parsed leniently (several accepted field names, index objects as
/// well as bare indexes).
/// </summary>
public static class PresignedTransferContract
{
    public const string PresignedMediaType = "application/vnd.torrora.presigned+json";
    public const string UploadSessionHeader = "X-Upload-Session";
    /// <summary>
    /// This is the value RequireAgreedChecksum accepts from the relay, and it names what Checksum
    /// produces: SHA-256 written as lowercase hex.
    /// </summary>
    public const string ChecksumAlgorithm = "sha256-hex";
    /// <summary>
    /// These field names shape the request body, and TryReadIndex also reads chunk_index from
    /// responses.
    /// </summary>
    public const string ChunksField = "chunks";
    public const string ChunkIndexField = "chunk_index";
    public const string WireSizeField = "wire_size";
    public const string ChecksumField = "checksum";

    /// <summary>
    /// Names are tried in array order and the first one present wins even if its value has the
    /// wrong kind. For example, a string under "chunks" hides a valid "urls" array, and ReadTargets
    /// then returns no targets.
    /// </summary>
    private static readonly string[] ChunkListFields = ["chunks", "presigned", "presigns", "targets", "urls"];
    private static readonly string[] ConfirmedFields = ["confirmed_chunks", "confirmed_indexes", "confirmed_chunk_indexes", "stored_chunks", "stored_indexes", "confirmed"];
    private static readonly string[] MissingFields = ["missing", "missing_chunks", "missing_indexes"];
    private static readonly string[] UnregisteredFields = ["unregistered", "unregistered_chunks", "unregistered_indexes"];
    private static readonly string[] UrlFields = ["url", "put_url", "upload_url", "presigned_url"];
    private static readonly string[] HeaderFields = ["headers", "signed_headers", "required_headers"];
    private static readonly string[] GenerationFields = ["upload_generation", "generation"];
    private static readonly string[] ExpiryFields = ["expires_at", "url_expires_at", "expires"];
    private static readonly string[] HeaderNameFields = ["name", "header", "key"];
    private static readonly string[] HeaderValueFields = ["value"];

    /// <summary>
    /// SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
    /// </summary>
    public static string Checksum(ReadOnlySpan<byte> wire) =>
        Convert.ToHexString(SHA256.HashData(wire)).ToLowerInvariant();

    /// <summary>
    /// EscapeDataString also escapes "/" and spaces, so an id such as "a b/c" becomes "a%20b%2Fc"
    /// and stays a single path segment.
    /// </summary>
    public static string PresignPath(string itemId) => $"/v1/items/{Uri.EscapeDataString(itemId)}/presign";

    public static string UploadStatePath(string itemId, IReadOnlyCollection<int>? presignIndexes = null)
    {
        var path = $"/v1/items/{Uri.EscapeDataString(itemId)}/upload-state";
        // A null or empty collection leaves the query off. Otherwise [3, 7] gives "?presign=3,7"
        // in the collection's own order, with no sorting or removal of duplicates.
        if (presignIndexes is null || presignIndexes.Count == 0) return path;
        return $"{path}?presign={string.Join(",", presignIndexes)}";
    }

    public static string ChunkPath(string itemId, int index) =>
        $"/v1/items/{Uri.EscapeDataString(itemId)}/chunks/{index}";

    /// <summary>
    /// The JSON body a presign POST sends: each chunk's index, wire size and checksum.
    /// </summary>
    public static string BuildPresignRequestJson(IReadOnlyList<ChunkChecksumRegistration> chunks)
    {
        ArgumentNullException.ThrowIfNull(chunks);

        using var stream = new MemoryStream();
        // The writer sits in its own using so that disposing it flushes its buffered output into
        // the stream before ToArray runs. Without this the returned text could be empty or cut
        // short.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteStartArray(ChunksField);
            foreach (var chunk in chunks)
            {
                writer.WriteStartObject();
                writer.WriteNumber(ChunkIndexField, chunk.ChunkIndex);
                writer.WriteNumber(WireSizeField, chunk.WireSize);
                writer.WriteString(ChecksumField, chunk.Checksum);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The writer emits UTF-8, so this yields text like
        // {"chunks":[{"chunk_index":0,"wire_size":1024,"checksum":"…"}]}.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static PresignedChunkBatch ParsePresignResponse(string json)
    {
        // The document is disposed on return, which is fine because the records hold strings and
        // Uris taken out of it rather than JsonElements.
        using var document = Parse(json);
        var root = document.RootElement;
        // The algorithm check runs before any field is read, so an unsupported algorithm throws
        // and nothing is returned.
        RequireAgreedChecksum(root);

        return new PresignedChunkBatch(
            ReadGeneration(root),
            ReadTargets(root),
            ReadConfirmed(root));
    }

    public static UploadStateSnapshot ParseUploadStateResponse(string json)
    {
        using var document = Parse(json);
        var root = document.RootElement;
        RequireAgreedChecksum(root);

        return new UploadStateSnapshot(
            ReadGeneration(root),
            ReadIndexes(root, ConfirmedFields),
            ReadTargets(root),
            ReadIndexes(root, MissingFields),
            ReadIndexes(root, UnregisteredFields),
            ReadString(root, "item_id"),
            ReadString(root, "upload_session_id"),
            ReadNumber(root, "total_size_bytes"),
            (int?)ReadNumber(root, "chunk_count"),
            (int?)ReadNumber(root, "chunk_plaintext_bytes"),
            (int?)ReadNumber(root, "chunk_version"),
            ReadString(root, "kind") ?? ReadString(root, "type"),
            ReadString(root, "filename"));
    }

    /// <summary>The session's identity fields; a missing or wrongly typed field reads as null.</summary>
    private static string? ReadString(JsonElement root, string name) =>
        TryGet(root, [name], out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static long? ReadNumber(JsonElement root, string name) =>
        TryGet(root, [name], out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : null;

    private static IReadOnlyCollection<int> ReadConfirmed(JsonElement root)
    {
        return ReadIndexes(root, ConfirmedFields);
    }

    private static IReadOnlyCollection<int> ReadIndexes(JsonElement root, string[] names)
    {
        // A SortedSet drops duplicates and orders the result, so [5, 2, {"index": 2}] becomes {2,
        // 5}.
        var indexes = new SortedSet<int>();
        // A missing field, or one that is not an array, yields an empty set and no error.
        if (!TryGet(root, names, out var element) || element.ValueKind != JsonValueKind.Array) return indexes;

        foreach (var entry in element.EnumerateArray())
        {
            // TryGetInt32 fails for values such as 1.5 or numbers beyond int range, and those
            // entries are skipped.
            if (entry.ValueKind == JsonValueKind.Number && entry.TryGetInt32(out var bare))
            {
                indexes.Add(bare);
            }
            else if (entry.ValueKind == JsonValueKind.Object && TryReadIndex(entry, out var index))
            {
                indexes.Add(index);
            }
        }

        return indexes;
    }

    private static void RequireAgreedChecksum(JsonElement root)
    {
        // A relay that declares its own checksum algorithm and is not one this client can
        // produce cannot be uploaded to correctly, so the failure is named here instead.
        //
        // A response that says nothing about the algorithm is accepted as is.
        if (!TryGet(root, ["checksum_algorithm"], out var algorithm) ||
            algorithm.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var value = algorithm.GetString();
        // An empty string counts the same as no declaration. The comparison ignores case, so
        // "SHA256-HEX" passes.
        if (string.IsNullOrEmpty(value) ||
            value.Equals(ChecksumAlgorithm, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        throw new InvalidDataException(
            $"The relay asked for {value} checksums, which this version cannot produce.");
    }

    /// <summary>
    /// Unreadable JSON gives null here instead of an exception. No checksum check is made, and a
    /// generation that is absent or not a string also gives null.
    /// </summary>
    public static string? ReadUploadGeneration(string json)
    {
        try
        {
            using var document = Parse(json);
            return ReadGeneration(document.RootElement);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Wrapping JsonException means callers of the parse methods only need to handle
    /// InvalidDataException for bad JSON.
    /// </summary>
    private static JsonDocument Parse(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The relay returned an upload response TorroRa could not read.", error);
        }
    }

    private static string? ReadGeneration(JsonElement root)
    {
        // A generation sent as a number, such as 3, is not a string and so reads as null.
        return TryGet(root, GenerationFields, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static IReadOnlyDictionary<int, PresignedChunkTarget> ReadTargets(JsonElement root)
    {
        var targets = new Dictionary<int, PresignedChunkTarget>();
        // Array form: [{"index":4,"url":…}]. Object form: {"4":{"url":…}}.
        if (!TryGet(root, ChunkListFields, out var element)) return targets;

        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in element.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                var target = ReadTarget(entry, fallbackIndex: null);
                // When two entries share an index, the later one replaces the earlier one.
                if (target is not null) targets[target.ChunkIndex] = target;
            }
            return targets;
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                // Keys that are not integers, such as "next", are skipped.
                if (!int.TryParse(property.Name, out var index)) continue;
                // The key is only a fallback. For {"4":{"index":6,…}}, ReadTarget's own index
                // lookup wins and the target is filed under chunk 6.
                var target = ReadTarget(property.Value, index);
                if (target is not null) targets[target.ChunkIndex] = target;
            }
        }

        return targets;
    }

    private static PresignedChunkTarget? ReadTarget(JsonElement entry, int? fallbackIndex)
    {
        if (entry.ValueKind != JsonValueKind.Object) return null;

        if (!TryReadIndex(entry, out var index))
        {
            // In the array form there is no key to fall back on, so an entry without a readable
            // index is dropped.
            if (fallbackIndex is null) return null;
            index = fallbackIndex.Value;
        }

        // The URL must parse as absolute. A relative value such as "/put" drops the whole target.
        if (!TryGet(entry, UrlFields, out var urlElement) ||
            urlElement.ValueKind != JsonValueKind.String ||
            !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url))
        {
            return null;
        }

        var headers = new List<KeyValuePair<string, string>>();
        // Headers are optional, and when they are absent the list is left empty.
        if (TryGet(entry, HeaderFields, out var headerElement)) ReadHeaders(headerElement, headers);

        var expiresAt = TryGet(entry, ExpiryFields, out var expiry) && expiry.ValueKind == JsonValueKind.String
            ? expiry.GetString()
            : null;

        return new PresignedChunkTarget(index, url, headers, expiresAt);
    }

    /// <summary>
    /// Accepts either {"Content-Type":"text/plain"} or
    /// [{"name":"Content-Type","value":"text/plain"}], appending to the caller's list in the order
    /// found.
    /// </summary>
    private static void ReadHeaders(JsonElement element, List<KeyValuePair<string, string>> headers)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                var value = ReadHeaderValue(property.Value);
                if (value is not null) headers.Add(new KeyValuePair<string, string>(property.Name, value));
            }
            return;
        }

        if (element.ValueKind != JsonValueKind.Array) return;

        foreach (var entry in element.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            // Entries whose name is missing or is not a string are skipped. The name may come from
            // "name", "header" or "key", tried in that order.
            if (!TryGet(entry, HeaderNameFields, out var name) || name.ValueKind != JsonValueKind.String) continue;
            if (!TryGet(entry, HeaderValueFields, out var value)) continue;
            var text = ReadHeaderValue(value);
            if (text is not null) headers.Add(new KeyValuePair<string, string>(name.GetString()!, text));
        }
    }

    /// <summary>
    /// Numbers keep their JSON text, so 1e3 stays "1e3". Booleans, nulls, objects and arrays give
    /// null, and the header is left out.
    /// </summary>
    private static string? ReadHeaderValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.ToString(),
        _ => null
    };

    private static bool TryReadIndex(JsonElement entry, out int index)
    {
        // Callers only use index when the method returns true. The 0 assigned here just satisfies
        // the out rule.
        index = 0;
        // chunk_index is checked first. "index" is only read when chunk_index is absent, even if
        // chunk_index holds an unusable value.
        if (!entry.TryGetProperty(ChunkIndexField, out var element) &&
            !entry.TryGetProperty("index", out element))
        {
            return false;
        }

        // An index sent as a string, such as "3", is rejected.
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out index);
    }

    private static bool TryGet(JsonElement root, string[] names, out JsonElement value)
    {
        // A root that is not an object, such as a top-level array or null, makes every lookup
        // fail. The readers then return empty collections or null.
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in names)
            {
                if (root.TryGetProperty(name, out value)) return true;
            }
        }

        value = default;
        return false;
    }
}
