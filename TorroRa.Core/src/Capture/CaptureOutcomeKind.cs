/*
 * Lists the final results of one clipboard capture: sent, queued, failed or oversize, or one of
 * several skip reasons such as pause, duplicate, rate limit, echo or burst.
 */
namespace TorroRa.Core.Capture;

/// <summary>Terminal result of one clipboard capture intent.</summary>
public enum CaptureOutcomeKind
{
    /// <summary>
    /// Sent is set to zero, so a default-initialized value reads as Sent.
    /// </summary>
    Sent = 0,
    Queued,
    Failed,
    Oversize,
    SkippedUnpaired,
    /// <summary>Master pause.</summary>
    SkippedPaused,
    SkippedTextOnly,
    /// <summary>This desktop wrote the current clipboard contents.</summary>
    SkippedSelfWritten,
    SkippedAwaitingDoubleCopy,
    SkippedDuplicate,
    /// <summary>Automatic send debounce.</summary>
    SkippedRateLimited,
    SkippedPasteEcho,
    /// <summary>A burst of near-identical clipboard changes.</summary>
    SkippedClipboardBurst,
}
