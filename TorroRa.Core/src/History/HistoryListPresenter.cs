/*
 * Turns stored history items into what the list shows. Filter keeps, in input order, the items
 * that pass both the direction tab and an optional search term. BuildRows maps each item through
 * BuildRow to a display row with ready text and action flags. File existence comes in as a
 * delegate, and SafeExists wraps it so a probe that throws counts as a missing file.
 */
using TorroRa.Core.Model;

namespace TorroRa.Core.History;

/// <summary>
/// Pure list-surface logic: filtering, searching and turning stored items into display rows with
/// their action states. It takes a file-existence probe as a delegate so tests never touch disk.
/// </summary>
public static class HistoryListPresenter
{
    /// <summary>Items for one filter tab, preserving the input order.</summary>
    public static IReadOnlyList<HistoryListItem> Filter(
        IReadOnlyList<HistoryListItem> items,
        HistoryFilter filter,
        string? search)
    {
        ArgumentNullException.ThrowIfNull(items);

        // A null or whitespace-only search turns searching off; otherwise the term is trimmed once
        // here, so "  pdf " searches for "pdf".
        var term = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        // Sized to the input count, the most items that can pass.
        var result = new List<HistoryListItem>(items.Count);
        foreach (var item in items)
        {
            if (!MatchesFilter(item, filter))
            {
                continue;
            }
            if (term is not null && !MatchesSearch(item, term))
            {
                continue;
            }
            result.Add(item);
        }
        return result;
    }

    public static bool MatchesFilter(HistoryListItem item, HistoryFilter filter)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Any filter value other than Received or Sent keeps every item.
        return filter switch
        {
            HistoryFilter.Received => item.Direction == HistoryDirection.Received,
            HistoryFilter.Sent => item.Direction == HistoryDirection.Sent,
            _ => true,
        };
    }

    /// <summary>Case-insensitive match against the filename and the stored text snippet.</summary>
    public static bool MatchesSearch(HistoryListItem item, string search)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }
        var term = search.Trim();
        // A match in either field is enough, and a null or empty field never matches, so an item
        // with no filename can be found only through its snippet.
        return Contains(item.Filename, term) || Contains(item.TextSnippet, term);
    }

    /// <summary>Builds display rows with action states computed up front.</summary>
    public static IReadOnlyList<HistoryRow> BuildRows(
        IReadOnlyList<HistoryListItem> items,
        DateTimeOffset now,
        Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(fileExists);

        var rows = new List<HistoryRow>(items.Count);
        foreach (var item in items)
        {
            rows.Add(BuildRow(item, now, fileExists));
        }
        return rows;
    }

    /// <remarks>
    /// Text-like rows (text, link) open and copy from their stored text and are never shown in a folder.
    /// </remarks>
    public static HistoryRow BuildRow(HistoryListItem item, DateTimeOffset now, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(fileExists);

        // A row with no path is neither existing nor missing, so a sent clipboard image with a
        // null FilePath gets exists false, missing false and no missing note.
        var pathable = !string.IsNullOrWhiteSpace(item.FilePath);
        var exists = pathable && SafeExists(fileExists, item.FilePath!);
        var missing = pathable && !exists;

        var textLike = item.IsTextLike;
        string? note = null;
        // The two notes cannot both apply: a clipboard image has an empty path, so it is never
        // pathable and never missing.
        if (missing)
        {
            note = "file moved or deleted";
        }
        else if (item.IsClipboardImage && item.ImageState == HistoryImageState.TooLarge)
        {
            note = "image too large to keep";
        }

        // Text-like rows depend only on HasText; every other row needs its file to exist.
        var canOpen = textLike ? item.HasText : exists;
        var canShow = !textLike && exists;
        // A clipboard image's copy state comes from its stored image, not the disk: Kind Image,
        // Direction Sent, no path and ImageState Stored give CanCopy true while CanOpen and
        // CanShowInFolder stay false.
        var canCopy = textLike
            ? item.HasText
            : item.IsClipboardImage ? item.ImageState == HistoryImageState.Stored : exists;

        return new HistoryRow(
            Item: item,
            Title: HistoryText.Title(item),
            DirectionLine: HistoryText.DirectionLine(item.Direction, item.DeviceName),
            TimeText: HistoryText.RelativeTime(item.CreatedAt, now),
            SizeText: HistoryText.Size(item.SizeBytes),
            StateNote: note,
            CanOpen: canOpen,
            CanShowInFolder: canShow,
            CanCopy: canCopy,
            CanRemove: true);
    }

    /// <summary>Stable key for the kind's icon.</summary>
    public static string KindIconKey(ItemType kind) => kind switch
    {
        ItemType.Text => "text",
        ItemType.Link => "link",
        ItemType.Image => "image",
        _ => "file",
    };

    /// <summary>
    /// Any exception from the injected probe, such as a malformed path, is turned into false here
    /// so BuildRow never throws on it.
    /// </summary>
    private static bool SafeExists(Func<string, bool> fileExists, string path)
    {
        try
        {
            return fileExists(path);
        }
        catch (Exception)
        {
            // A path the presenter cannot even probe is a file that is not usable here.
            return false;
        }
    }

    private static bool Contains(string? value, string needle) =>
        !string.IsNullOrEmpty(value) && value.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
