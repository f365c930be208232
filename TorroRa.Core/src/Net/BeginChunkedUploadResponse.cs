/*
 * Maps the relay's snake_case JSON reply that opens a chunked upload onto a record: the item and
 * upload session IDs, timestamps, chunk layout and total size.
 */
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

/// <summary>
/// If the reply has no upload_generation field, UploadGeneration stays null because of its
/// constructor default.
/// </summary>
public sealed record BeginChunkedUploadResponse(
	[property: JsonPropertyName("item_id")] string ItemId,
	[property: JsonPropertyName("upload_session_id")] string UploadSessionId,
	[property: JsonPropertyName("created_at")] string CreatedAt,
	[property: JsonPropertyName("upload_expires_at")] string UploadExpiresAt,
	[property: JsonPropertyName("chunk_version")] int ChunkVersion,
	[property: JsonPropertyName("chunk_plaintext_bytes")] int ChunkPlaintextBytes,
	[property: JsonPropertyName("chunk_count")] int ChunkCount,
	[property: JsonPropertyName("total_size_bytes")] long TotalSizeBytes,
	[property: JsonPropertyName("upload_generation")] string? UploadGeneration = null);
