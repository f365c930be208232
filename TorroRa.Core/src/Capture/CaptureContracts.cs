namespace TorroRa.Core.Capture;

/// <summary>
/// Everything a platform must supply to capture.
/// <see cref="MaximumItemBytes"/> sets this capture's byte ceiling; when it is not given,
/// the ceiling from the settings applies.
/// </summary>
public sealed record CaptureContext(
    byte[] ItemKey,
    string DeviceSecret,
    State.Settings Settings,
    long? MaximumItemBytes = null)
{
    /// <summary>The byte ceiling actually enforced for this capture.</summary>
    public long EffectiveMaxBytes => MaximumItemBytes ?? Settings.EffectiveMaxBytes();
}

/// <summary>
/// The result of a capture, with an optional item id, size and detail text.
/// </summary>
public sealed record CaptureOutcome(
    CaptureOutcomeKind Kind,
    string? ItemId = null,
    long SizeBytes = 0,
    string? Detail = null);
