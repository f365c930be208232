/*
 * Classifies a clipboard key input as copy, paste or cancel, with None as the default.
 */
namespace TorroRa.Core.Capture;

public enum ClipboardInputClassification
{
    None = 0,
    Copy,
    Paste,
    Cancel,
}
