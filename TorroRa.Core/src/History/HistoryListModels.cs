using TorroRa.Core.Model;

namespace TorroRa.Core.History;

/// <summary>One history row as the list presents it, already reduced to its essential attributes.</summary>
public sealed record HistoryListItem(
    string ItemId,
    HistoryDirection Direction,
    string? PairingId,
    string DeviceName,
    ItemType Kind,
    string? Filename,
    long SizeBytes,
    DateTimeOffset CreatedAt,
    string? FilePath,
    string? TextSnippet,
    bool HasText,
    bool HasThumbnail,
    byte[]? ThumbnailJpeg,
    HistoryImageState ImageState)
{
    /// <summary>Text and links live in the stored snippet rather than on disk.</summary>
    public bool IsTextLike => Kind is ItemType.Text or ItemType.Link;

    /// <summary>An image this machine sent that has no file on disk.</summary>
    public bool IsClipboardImage =>
        Kind is ItemType.Image && Direction == HistoryDirection.Sent && string.IsNullOrEmpty(FilePath);
}

/// <summary>A history row with everything the UI needs already computed: strings and
/// explicit action states.</summary>
public sealed record HistoryRow(
    HistoryListItem Item,
    string Title,
    string DirectionLine,
    string TimeText,
    string SizeText,
    string? StateNote,
    bool CanOpen,
    bool CanShowInFolder,
    bool CanCopy,
    bool CanRemove)
{
    /// <summary>True when the row exists but its file is gone.</summary>
    public bool FileIsMissing => StateNote == "file moved or deleted";
}
