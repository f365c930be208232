/*
 * Lists the send hotkey choices, with None meaning no shortcut.
 */
namespace TorroRa.Core.Hotkeys;

public enum SendShortcut
{
    None,
    CtrlShiftC,
    CtrlShiftX,
    CtrlShiftS,
    CtrlAltC,
    CtrlAltS,
    F9,
    F10,
}
