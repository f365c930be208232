/*
 * Normalises a stored phone name once, in the constructor, and builds every user-facing phrase
 * from that value. Normalisation drops leading whitespace and control characters, collapses runs
 * of them into single spaces and caps the name at 64 characters. Empty names and generic ones such
 * as "phone" or "iphone" in any case become "iPhone". NormalizeStoredName applies the same rules
 * for storage but returns null where the result is only the fallback.
 */
using System.Text;

namespace TorroRa.Core.Presentation;

/// <summary>
/// The Presentation boundary for the user's phone name. Every user-visible sentence uses this one
/// normalised Display value.
/// </summary>
public sealed class PhoneDisplayText
{
    public const string FallbackName = "iPhone";

    private const int MaxNameLength = 64;
    private const int MaxTrayTooltipLength = 63; // WinForms tooltips have a hard 64-character limit.

    public PhoneDisplayText(string? storedName)
    {
        DisplayName = ResolveName(storedName);
    }

    public string DisplayName { get; }

    public string SentTitle => "Sent to " + DisplayName;
    public string ReceivedTitle => "Received from " + DisplayName;
    public string PairWindowTitle => "Pair with " + DisplayName;
    public string PairInstruction => "Scan this code in the TorroRa app on " + DisplayName + ".";
    public string PairCompletedStatus => "Paired with " + DisplayName + ".";
    public string PairedBalloonTitle => "Paired with " + DisplayName;
    public string PairedBalloonMessage => DisplayName + " is now linked to this PC.";
    public string QueuedTitle => "Queued for " + DisplayName;
    public string QueuedMessage => "TorroRa will retry sending to " + DisplayName + " automatically.";
    public string TooLargeTitle => "Too large to send to " + DisplayName;
    public string SendFailedTitle => "Could not send to " + DisplayName;

    public string PairingFailedMessage(string detail) => "Could not pair with " + DisplayName + ": " + detail;

    public string PairingStatus(bool isPaired)
        => isPaired ? "Paired with " + DisplayName : "Pair with a phone";

    public string PairMenuText(bool isPaired)
        => isPaired ? "Pair with a different phone" : "Pair with a phone";

    public string TrayTooltip(bool isPaired, bool connected)
    {
        // A paired phone that is not connected shows a reconnecting message; every other
        // combination uses the pairing status.
        string status = isPaired && !connected
            ? "Reconnecting to " + DisplayName
            : PairingStatus(isPaired);
        // A 64-character name gives "Reconnecting to " plus 64, which is 80 characters, so it is
        // cut to 63 and any trailing space is trimmed.
        return status.Length <= MaxTrayTooltipLength
            ? status
            : status[..MaxTrayTooltipLength].TrimEnd();
    }

    /// <summary>
    /// Prepares one phone-supplied account name for storage: Display normalisation applied, and
    /// null when nothing survives. A missing, empty or all-whitespace name is absent state, not
    /// an attempt to store the fallback text — <see cref="ResolveName"/> already renders that
    /// absence as "iPhone" wherever a sentence needs a phone name.
    /// </summary>
    public static string? NormalizeStoredName(string? storedName)
    {
        string resolved = ResolveName(storedName);
        // For example, null, "phone" and "IPHONE" all resolve to "iPhone" but did not collapse to
        // exactly "iPhone", so they return null. An input of "  iPhone " collapses to "iPhone" and
        // is kept.
        return resolved == FallbackName && !string.Equals(Collapse(storedName), FallbackName, StringComparison.Ordinal)
            ? null
            : resolved;
    }

    private static string ResolveName(string? storedName)
    {
        string? collapsed = Collapse(storedName);
        // The comparison ignores case, so "PHONE" also maps to the fallback.
        if (string.IsNullOrEmpty(collapsed)
            || string.Equals(collapsed, "phone", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "iphone", StringComparison.OrdinalIgnoreCase))
        {
            return FallbackName;
        }

        return collapsed;
    }

    private static string? Collapse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var builder = new StringBuilder(value.Length);
        bool pendingSpace = false;
        foreach (char character in value)
        {
            if (char.IsControl(character) || char.IsWhiteSpace(character))
            {
                // A space is owed only after some content exists, so leading whitespace is dropped
                // and any run collapses into one space.
                pendingSpace = builder.Length > 0;
                continue;
            }

            // Once the builder holds 64 characters, both spaces and characters are dropped. For
            // example, an 80-character name keeps its first 64.
            if (pendingSpace && builder.Length < MaxNameLength) builder.Append(' ');
            pendingSpace = false;
            if (builder.Length < MaxNameLength) builder.Append(character);
        }

        // TrimEnd removes a space that was appended at the cap just before its following
        // characters were dropped. Input made only of control characters ends up empty and returns
        // null.
        string result = builder.ToString().TrimEnd();
        return result.Length == 0 ? null : result;
    }
}
