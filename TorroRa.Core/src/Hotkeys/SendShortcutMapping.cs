/*
 * Maps each SendShortcut choice to the HotkeyCombination to register, which pairs a shared
 * modifier mask with a virtual-key code; None maps to null, meaning no hotkey.
 */
namespace TorroRa.Core.Hotkeys;

public static class SendShortcutMapping
{
    // Virtual-key codes and the modifier masks reused by the fixed shortcut slots.
    private const uint VirtualKeyC = 0x43;
    private const uint VirtualKeyS = 0x53;
    private const uint VirtualKeyX = 0x58;
    private const uint VirtualKeyF9 = 0x78;
    private const uint VirtualKeyF10 = 0x79;
    private const HotkeyModifiers CtrlShift = HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat;
    private const HotkeyModifiers CtrlAlt = HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.NoRepeat;

    /// <summary>
    /// The Ctrl+Shift and Ctrl+Alt slots reuse the masks above and differ only in key code, and
    /// F9/F10 use NoRepeat alone, so every non-None result includes NoRepeat. For example, CtrlAltS
    /// yields Alt|Control|NoRepeat with VirtualKeyS.
    /// </summary>
    public static HotkeyCombination? GetCombination(this SendShortcut shortcut) =>
        shortcut switch
        {
            SendShortcut.None => null,
            SendShortcut.CtrlShiftC => new HotkeyCombination(CtrlShift, VirtualKeyC),
            SendShortcut.CtrlShiftX => new HotkeyCombination(CtrlShift, VirtualKeyX),
            SendShortcut.CtrlShiftS => new HotkeyCombination(CtrlShift, VirtualKeyS),
            SendShortcut.CtrlAltC => new HotkeyCombination(CtrlAlt, VirtualKeyC),
            SendShortcut.CtrlAltS => new HotkeyCombination(CtrlAlt, VirtualKeyS),
            SendShortcut.F9 => new HotkeyCombination(HotkeyModifiers.NoRepeat, VirtualKeyF9),
            SendShortcut.F10 => new HotkeyCombination(HotkeyModifiers.NoRepeat, VirtualKeyF10),
            _ => throw new ArgumentOutOfRangeException(nameof(shortcut), shortcut, "Unknown send shortcut."),
        };
}
