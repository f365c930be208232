/*
 * Records how much of a clipboard image a history row holds locally, and converts the state to and
 * from the strings of the image_state column. HistoryCopyPlanner copies an image back only when
 * the state is Stored.
 */
namespace TorroRa.Core.History;

/// <summary>
/// Whether a history row's clipboard-image content besides its metadata is
/// local. Only <see cref="Stored"/> rows are fully recoverable by "Copy back to
/// clipboard":
/// <list type="bullet">
///   <item><description><see cref="None"/> — a legacy/metadata-only row (no
///   image bytes were ever persisted for it), or an upgraded-client row whose
///   decrypted image never arrived. Never became fully local; stays so.</description></item>
///   <item><description><see cref="Stored"/> — the PNG (<c>png</c> object path)
///   is local; copy-back can restore it.</description></item>
///   <item><description><see cref="TooLarge"/> — the decrypted image exceeded
///   the local storage cap. Permanent; never transitions back to Stored.</description></item>
/// </list>
/// </summary>
public enum HistoryImageState
{
    None,
    Stored,
    TooLarge,
}

public static class HistoryImageStateExtensions
{
    // Stable storage/wire values for the local `image_state` DB column. Unknown
    // wire values decode to None so unset/legacy rows fail closed (metadata-only,
    // never recoverable-by-copy).
    public static string ToWire(this HistoryImageState state) =>
        state switch
        {
            HistoryImageState.None => "none",
            HistoryImageState.Stored => "stored",
            HistoryImageState.TooLarge => "too_large",
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, null),
        };

    /// <summary>
    /// Unlike ToWire, decoding never throws: null, an empty string, "none" and any unrecognized or
    /// differently cased value all become None. ToWire followed by FromWire returns every named
    /// state unchanged.
    /// </summary>
    public static HistoryImageState FromWire(string? wire) =>
        wire switch
        {
            "stored" => HistoryImageState.Stored,
            "too_large" => HistoryImageState.TooLarge,
            _ => HistoryImageState.None,
        };
}
