/*
 * Decides what a history re-copy should put on the clipboard. HistoryCopyPlanner.Plan inspects a
 * HistoryListItem, pulls content from IHistoryStore when needed, and returns an immutable
 * HistoryCopyPlan. Checks run in a fixed order (text-like, then clipboard image, then file path),
 * so an item is handled by the first category it matches. The injected fileExists delegate keeps
 * the disk check out of the planner.
 */
namespace TorroRa.Core.History;

/// <summary>
/// What a history re-copy would put on the clipboard, resolved without touching
/// the system clipboard itself. A pure, testable intermediate between loading a
/// history item's backing content and actually performing the write — the
/// caller then writes exactly what this describes, and
/// <see cref="HistoryClipboardSuppression"/> arms suppression from it.
/// </summary>
public sealed record HistoryCopyPlan(
    HistoryCopyKind Kind,
    string? Text = null,
    string? FilePath = null,
    byte[]? ImageBytes = null)
{
    /// <summary>
    /// A shared sentinel with every payload null. Records compare by value, so a plan built as
    /// new(HistoryCopyKind.None) also equals it.
    /// </summary>
    public static HistoryCopyPlan None { get; } = new(HistoryCopyKind.None);
}

public static class HistoryCopyPlanner
{
    /// <summary>
    /// Builds the copy plan for <paramref name="item"/> by loading its actual
    /// backing content from <paramref name="store"/>. Returns
    /// <see cref="HistoryCopyPlan.None"/> — which must be treated as "do not copy,
    /// do not clear the clipboard" — when there is nothing recoverable to copy:
    /// text with no stored body, a clipboard image that is not stored or has no
    /// PNG bytes, or a file-backed row whose path is missing or no longer exists
    /// on disk. Non-empty text is copied as-is, with no trim or normalization.
    /// </summary>
    public static HistoryCopyPlan Plan(HistoryListItem item, IHistoryStore store, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(fileExists);

        if (item.IsTextLike)
        {
            string body = store.LoadText(item.ItemId, item.Direction);
            return string.IsNullOrEmpty(body)
                ? HistoryCopyPlan.None
                : new HistoryCopyPlan(HistoryCopyKind.Text, Text: body);
        }

        if (item.IsClipboardImage)
        {
            // Only fully stored PNG bytes are copyable; an image whose state is
            // not Stored is never copied, even when bytes exist.
            if (item.ImageState != HistoryImageState.Stored)
            {
                return HistoryCopyPlan.None;
            }

            // A null or zero-length result from the store yields None, not an image plan with
            // empty bytes.
            byte[]? png = store.LoadImage(item.ItemId, item.Direction);
            return png is { Length: > 0 }
                ? new HistoryCopyPlan(HistoryCopyKind.Image, ImageBytes: png)
                : HistoryCopyPlan.None;
        }

        // Anything that is neither text-like nor a clipboard image falls through to this file
        // branch. A whitespace-only path is rejected before fileExists runs, so the delegate only
        // ever receives non-blank paths.
        return !string.IsNullOrWhiteSpace(item.FilePath) && fileExists(item.FilePath!)
            ? new HistoryCopyPlan(HistoryCopyKind.File, FilePath: item.FilePath)
            : HistoryCopyPlan.None;
    }
}
