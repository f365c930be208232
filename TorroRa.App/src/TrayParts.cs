/*
 * Small pieces the tray context builds on: its icon, which tray clicks open history, how a
 * finished pairing dialog becomes stored credentials, when the next retry flush is due, which
 * account-plan reply is current, and launch at startup through the per-user Run key.
 */
using Microsoft.Win32;
using TorroRa.Core.Capture;
using TorroRa.Core.Crypto;
using TorroRa.Core.Net;
using TorroRa.Core.State;

namespace TorroRa.App;

internal static class TrayIconFactory
{
    public static readonly Color BrandOrange = Color.FromArgb(0xF2, 0x6B, 0x1D);

    /// <summary>A filled disc in the given colour with a white "T", at 32x32.</summary>
    public static Icon Create(Color color)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(color))
        using (var font = new Font(FontFamily.GenericSansSerif, 16f, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.FillEllipse(brush, 1, 1, 30, 30);
            var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString("T", font, Brushes.White, new RectangleF(0, 0, 32, 32), format);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}

internal static class AppIcon
{
    /// <summary>Assets\tray-icon.ico beside the executable, or a drawn icon when it is absent or unreadable.</summary>
    public static Icon LoadOrCreate(Color color)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "tray-icon.ico");
        try
        {
            if (File.Exists(path)) return new Icon(path);
        }
        catch (Exception ex)
        {
            FileLog.Write("icon: " + ex.Message);
        }
        return TrayIconFactory.Create(color);
    }
}

/// <summary>A left click opens history once; the clicks of a double click count as one.</summary>
internal sealed class TrayClickActivation
{
    private DateTime _lastOpenedAt = DateTime.MinValue;

    public bool ShouldOpen(MouseButtons button)
    {
        if (button != MouseButtons.Left) return false;
        var now = DateTime.UtcNow;
        if ((now - _lastOpenedAt).TotalMilliseconds < SystemInformation.DoubleClickTime) return false;
        _lastOpenedAt = now;
        return true;
    }
}

internal static class PairingStateTransition
{
    /// <summary>
    /// Stores the credentials of a pairing the dialog completed. Any other dialog result, or a
    /// result that does not belong to the dialog's session, leaves the state as it was.
    /// </summary>
    public static bool TryApply(
        AppState state,
        DialogResult dialogResult,
        PairingSession? session,
        PairingResult? result,
        string relayUrl)
    {
        if (dialogResult != DialogResult.OK || session is null || result is null || !ReferenceEquals(result.Session, session))
        {
            return false;
        }

        state.Credentials = new DeviceCredentials(
            Convert.ToBase64String(session.KeyPair.PrivateKey),
            Convert.ToBase64String(session.KeyPair.PublicKey),
            result.PhonePubB64,
            session.Start.DesktopSecret,
            session.Start.DesktopDeviceId,
            Convert.ToBase64String(result.ItemKey),
            relayUrl,
            session.Start.PairingToken,
            result.PhoneName);
        return true;
    }
}

/// <summary>When the head of the retry queue is next due, by its attempt count.</summary>
internal sealed class RetryDeadline
{
    private DateTimeOffset? _deadline;

    public TimeSpan? NextDelay(RetryQueue queue, DateTimeOffset now)
    {
        if (!queue.TryPeek(out var head))
        {
            _deadline = null;
            return null;
        }

        _deadline ??= now + BackoffSchedule.DelayFor(head.Attempt);
        return _deadline.Value > now ? _deadline.Value - now : TimeSpan.Zero;
    }

    public void Clear() => _deadline = null;
}

/// <summary>Only the reply to the latest request is applied.</summary>
internal sealed class AccountPlanRefreshCoordinator
{
    private long _generation;

    public long BeginRequest() => Interlocked.Increment(ref _generation);

    public bool ApplyIfCurrent(long generation, Action apply)
    {
        if (generation != Interlocked.Read(ref _generation)) return false;
        apply();
        return true;
    }
}

internal static class LaunchAtStartupInitialization
{
    /// <summary>The first run turns launch at startup on; later runs keep the user's choice.</summary>
    public static void Apply(bool firstRun, ILaunchAtStartupService service)
    {
        if (firstRun && !service.IsEnabled) service.SetEnabled(true);
    }
}

internal sealed class WindowsLaunchAtStartupService : ILaunchAtStartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(TorroRaPackageIdentity.ApplicationId) is string;
        }
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(TorroRaPackageIdentity.ApplicationId, "\"" + Environment.ProcessPath + "\"");
        else
            key.DeleteValue(TorroRaPackageIdentity.ApplicationId, throwOnMissingValue: false);
    }
}
