using TorroRa.Core.Model;

namespace TorroRa.Core.History;

/// <summary>
/// The durable metadata the history index persists per row. Deliberately
/// contains no clipboard target, shortcut, cursor, or schedule state.
/// </summary>
public sealed record HistoryEntry(
    string ItemId,
    HistoryDirection Direction,
    string PairingId,
    string DeviceName,
    ItemType Kind,
    string Filename,
    long SizeBytes,
    DateTimeOffset CreatedAt,
    string? FilePath = null,
    string? Text = null,
    byte[]? ThumbnailJpeg = null,
    byte[]? ImageBytes = null,
    HistoryImageState ImageState = HistoryImageState.None,
    string? SourcePath = null)
{
    /// <summary>A sent file's path is its source path.</summary>
    public string? FilePath { get; init; } = FilePath ?? SourcePath;
}
