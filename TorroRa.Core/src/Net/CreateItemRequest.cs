/*
 * Describes a new relay item as a record. It serializes to snake_case JSON, with the preview and
 * body carried as base64 strings.
 */
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

public sealed record CreateItemRequest(
	[property: JsonPropertyName("item_id")] string ItemId,
	[property: JsonPropertyName("type")] string Type,
	[property: JsonPropertyName("filename")] string Filename,
	[property: JsonPropertyName("size_bytes")] long SizeBytes,
	[property: JsonPropertyName("preview_b64")] string PreviewB64,
	[property: JsonPropertyName("body_b64")] string BodyB64);
