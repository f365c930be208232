/*
 * A hotkey to register, and what the clipboard held when it was pressed.
 */
using TorroRa.Core.Capture;

namespace TorroRa.Core.Hotkeys;

public sealed record HotkeyCombination(HotkeyModifiers Modifiers, uint VirtualKey);

public sealed record CurrentClipboardContent(CaptureItem? Item, IReadOnlyList<string> FilePaths)
{
    public static CurrentClipboardContent Empty { get; } = new(null, Array.Empty<string>());

    public bool IsEmpty => Item is null && FilePaths.Count == 0;
}
