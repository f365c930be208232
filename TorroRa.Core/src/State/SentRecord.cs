namespace TorroRa.Core.State;

/// <summary>
/// Metadata we keep for one item sent to the phone. It never holds the clipboard content itself.
/// </summary>
/// <remarks>
/// <paramref name="ItemId"/> is kept as the server's opaque string, with no numeric parse.
/// </remarks>
public sealed record SentRecord(string ItemId, string Type, DateTimeOffset SentAt, bool Success);
