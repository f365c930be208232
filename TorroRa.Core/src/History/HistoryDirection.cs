/*
 * Records whether a history row was sent or received, and converts that value to and from the
 * lowercase strings stored in the direction column.
 */
namespace TorroRa.Core.History;

/// <summary>Whether this machine sent the item or received it.</summary>
public enum HistoryDirection
{
    Received,
    Sent,
}

public static class HistoryDirectionExtensions
{
    // Stable storage/wire values for the local `direction` DB column.
    public static string ToWire(this HistoryDirection direction) =>
        direction switch
        {
            HistoryDirection.Received => "received",
            HistoryDirection.Sent => "sent",
            _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, null),
        };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other string, including a different casing of a
    /// valid value, throws instead of defaulting.
    /// </summary>
    public static HistoryDirection FromWire(string wire) =>
        wire switch
        {
            "received" => HistoryDirection.Received,
            "sent" => HistoryDirection.Sent,
            _ => throw new ArgumentOutOfRangeException(nameof(wire), wire, "Unknown direction"),
        };
}
