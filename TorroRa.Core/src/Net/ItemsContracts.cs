using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

/// <summary>
/// Mirrors the relay's Item row plus its base64-encoded body. The desktop
/// receiver gets these when fetching a single item.
/// </summary>
public sealed record ItemResponse(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("type")] string Type,             // "text" | "image" | "file"
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("body_b64")] string BodyB64,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    // Chunked-item fields. TotalSizeBytes is the full plaintext size of the
    // reassembled file for chunked items. Chunked marks the body as a chunk
    // manifest rather than the item bytes themselves.
    // Optional so responses without these fields stay parseable.
    [property: JsonPropertyName("total_size_bytes")] long? TotalSizeBytes = null,
    [property: JsonPropertyName("chunked")] bool Chunked = false,
    [property: JsonPropertyName("chunk_version")] int? ChunkVersion = null,
    [property: JsonPropertyName("chunk_count")] int? ChunkCount = null);

/// <summary>
/// One pending item in the phone→desktop queue. <c>PreviewB64</c> holds the
/// base64-encoded bounded preview. Callers that need the body bytes fetch
/// the full item separately.
/// </summary>
public sealed record ItemPreviewResponse(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("type")] string Type,             // "text" | "image" | "file"
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("preview_b64")] string PreviewB64
);

/// <summary>
/// One pending-queue entry without body bytes: only the item's metadata.
/// </summary>
public sealed record ItemMetadataResponse(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    // Chunked-item wire info — present only on chunked items, null/false on
    // single-shot items.
    [property: JsonPropertyName("total_size_bytes")] long? TotalSizeBytes = null,
    [property: JsonPropertyName("chunked")] bool Chunked = false,
    [property: JsonPropertyName("chunk_version")] int? ChunkVersion = null,
    [property: JsonPropertyName("chunk_count")] int? ChunkCount = null);
