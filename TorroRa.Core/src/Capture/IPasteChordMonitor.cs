/*
 * Exposes whether chord monitoring is available and a snapshot of its current state.
 */
namespace TorroRa.Core.Capture;

public interface IPasteChordMonitor
{
    bool IsAvailable { get; }
    ClipboardChordState Snapshot { get; }
}
