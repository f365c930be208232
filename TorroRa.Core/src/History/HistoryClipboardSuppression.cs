/*
 * Passes the content of a HistoryCopyPlan to the matching arming method of a
 * OneShotContentSuppressor: byte-based arming for text and images, path-based arming for files.
 */
using System.Text;
using TorroRa.Core.Capture;

namespace TorroRa.Core.History;

/// <summary>
/// Arms the clipboard-capture suppressor before a history re-copy so the
/// clipboard-change that follows is not treated as a brand-new user copy and
/// re-captured as a fresh outbox send. Text is armed as its UTF-8 bytes,
/// files as their path, and images as their PNG bytes.
/// </summary>
public static class HistoryClipboardSuppression
{
    /// <summary>
    /// Arms <paramref name="suppressor"/> for the content described by
    /// <paramref name="plan"/>. Does nothing for <see cref="HistoryCopyKind.None"/> — no clipboard
    /// write happened, so there is no clipboard-change to suppress.
    /// </summary>
    public static void Arm(OneShotContentSuppressor suppressor, HistoryCopyPlan plan)
    {
        ArgumentNullException.ThrowIfNull(suppressor);
        ArgumentNullException.ThrowIfNull(plan);

        // There is no default case, so a plan whose kind matches but whose guard fails (null text,
        // blank path, empty image bytes) arms nothing, exactly as None does.
        switch (plan.Kind)
        {
            case HistoryCopyKind.Text when plan.Text is not null:
                // Only null text is excluded here, so an empty string still arms with a
                // zero-length byte array.
                suppressor.Arm(Encoding.UTF8.GetBytes(plan.Text));
                break;
            case HistoryCopyKind.File when !string.IsNullOrWhiteSpace(plan.FilePath):
                suppressor.ArmFilePaths(new[] { plan.FilePath! });
                break;
            case HistoryCopyKind.Image when plan.ImageBytes is { Length: > 0 }:
                suppressor.Arm(plan.ImageBytes);
                break;
        }
    }
}
