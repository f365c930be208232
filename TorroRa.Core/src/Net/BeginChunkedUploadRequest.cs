using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

/// <summary>
/// Request body that begins a chunked upload.
/// </summary>
public sealed record BeginChunkedUploadRequest(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("total_size_bytes")] long TotalSizeBytes,
    [property: JsonPropertyName("chunk_count")] int ChunkCount,
    [property: JsonPropertyName("preview_b64")] string PreviewB64,
    [property: JsonPropertyName("chunk_version")] int ChunkVersion);
