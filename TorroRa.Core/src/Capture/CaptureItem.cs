/*
 * The values that travel with a capture: the item itself, submit options, an encoded image, a
 * selected file's metadata and the copy-chord state a paste-chord monitor reports.
 */
using TorroRa.Core.Model;

namespace TorroRa.Core.Capture;

/// <summary>
/// One item to send. A file item may carry no content, only its path and declared size; its bytes
/// are read when it is sent.
/// </summary>
public sealed record CaptureItem(ItemType Type, byte[] Content, string? SourcePath = null, long? DeclaredSizeBytes = null)
{
    public long SizeBytes => DeclaredSizeBytes ?? Content.Length;
}

public readonly record struct CaptureSubmitOptions(bool BypassDedup, bool WaitForRateLimit)
{
    /// <summary>The user asked for this send, so dedup is skipped and the rate limit is waited out.</summary>
    public static CaptureSubmitOptions ExplicitUserGesture { get; } = new(true, true);
}

public sealed record EncodedImage(byte[] Bytes, ItemImageFormat Format);

public sealed record SelectedFileMetadata(string FullPath, string FileName, long SizeBytes);

/// <summary>Sequence numbers and times of the last two copy chords and the last cancellation.</summary>
public sealed record ClipboardChordState(
    long PreviousCopySequence,
    DateTimeOffset? PreviousCopyAt,
    long LastCopySequence,
    DateTimeOffset? LastCopyAt,
    long LastCancellationSequence);
