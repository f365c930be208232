/*
 * Declares hotkey modifier flags, a registrar that binds a key combination to an async callback
 * and can unregister it, and a reader for the current clipboard.
 */
namespace TorroRa.Core.Hotkeys;

using System.Threading.Tasks;

[Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    NoRepeat = 0x4000, // MOD_NOREPEAT (Win32)
}
public interface IHotkeyRegistrar : IDisposable
{
    bool TryRegister(HotkeyCombination combination, Func<Task> onPressed);
    void Unregister();
}

public interface ICurrentClipboardReader
{
    CurrentClipboardContent ReadCurrent();
}
