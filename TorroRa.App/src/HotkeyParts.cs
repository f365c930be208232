/*
 * The send hotkey: a Win32 RegisterHotKey registrar on a message-only window, and the coordinator
 * that reads the clipboard when the hotkey is pressed and sends what it holds.
 */
using System.Runtime.InteropServices;
using TorroRa.Core.Capture;
using TorroRa.Core.Hotkeys;
using TorroRa.Core.State;

namespace TorroRa.App;

internal sealed class Win32HotkeyRegistrar : NativeWindow, IHotkeyRegistrar
{
    private const int WM_HOTKEY = 0x0312;
    private const int HotkeyId = 0x5452;
    private Func<Task>? _onPressed;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public Win32HotkeyRegistrar() => CreateHandle(new CreateParams { Caption = "TorroRa" });

    public bool TryRegister(HotkeyCombination combination, Func<Task> onPressed)
    {
        Unregister();
        if (!RegisterHotKey(Handle, HotkeyId, (uint)combination.Modifiers, combination.VirtualKey)) return false;
        _onPressed = onPressed;
        return true;
    }

    public void Unregister()
    {
        if (_onPressed is null) return;
        UnregisterHotKey(Handle, HotkeyId);
        _onPressed = null;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY && m.WParam == (IntPtr)HotkeyId) _ = _onPressed?.Invoke();
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        Unregister();
        MessageWindow.Destroy(this);
    }
}

internal sealed class SendHotkeyCoordinator(
    IHotkeyRegistrar registrar,
    ICurrentClipboardReader clipboard,
    CapturePipeline pipeline,
    Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<CaptureOutcome>>> sendFiles) : IDisposable
{
    public event Action<CaptureOutcome>? SendCompleted;
    public event Action<Exception>? SendFailed;

    /// <summary>False when the system refused the key combination; None unregisters and succeeds.</summary>
    public bool UpdateShortcut(SendShortcut shortcut)
    {
        registrar.Unregister();
        return shortcut.GetCombination() is not { } combination || registrar.TryRegister(combination, OnPressedAsync);
    }

    /// <summary>Files go through the file path, which reports its own outcomes; an item is submitted as an explicit send.</summary>
    private async Task OnPressedAsync()
    {
        try
        {
            var content = clipboard.ReadCurrent();
            if (content.FilePaths.Count > 0)
            {
                await sendFiles(content.FilePaths, CancellationToken.None);
                return;
            }
            SendCompleted?.Invoke(content.Item is null
                ? new CaptureOutcome(CaptureOutcomeKind.Failed, Detail: "The clipboard does not contain anything TorroRa can send.")
                : await pipeline.SubmitAsync(content.Item, CaptureSubmitOptions.ExplicitUserGesture));
        }
        catch (Exception ex)
        {
            SendFailed?.Invoke(ex);
        }
    }

    public void Dispose() => registrar.Dispose();
}
