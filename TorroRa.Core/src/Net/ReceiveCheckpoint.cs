namespace TorroRa.Core.Net;

/// <summary>Durable synchronized-history boundary used only when reconnecting.</summary>
public sealed record ReceiveCheckpoint(string? Cursor, IReadOnlyList<string> ReceivedItemIds);
