/*
 * Keeps an Explorer Send To shortcut pointing at the running executable. BuildDesired describes
 * the wanted shortcut, and SendToShortcutManager reads the existing one through the store. It
 * rewrites the shortcut only when it is missing, unreadable or different in any field.
 */
namespace TorroRa.App;

internal sealed record SendToShortcutSpec(
    string ShortcutPath,
    string TargetPath,
    string Arguments,
    string Description,
    string WorkingDirectory,
    string IconPath,
    int IconIndex)
{
    /// <summary>
    /// Path fields are compared as full paths, case-insensitively and ignoring trailing separators,
    /// while arguments and description must match exactly.
    /// </summary>
    public bool Matches(SendToShortcutSpec other) =>
        PathEquals(ShortcutPath, other.ShortcutPath)
        && PathEquals(TargetPath, other.TargetPath)
        && string.Equals(Arguments, other.Arguments, StringComparison.Ordinal)
        && string.Equals(Description, other.Description, StringComparison.Ordinal)
        && PathEquals(WorkingDirectory, other.WorkingDirectory)
        && PathEquals(IconPath, other.IconPath)
        && IconIndex == other.IconIndex;

    /// <summary>
    /// A path that GetFullPath rejects counts as different, which makes Ensure rewrite the
    /// shortcut.
    /// </summary>
    private static bool PathEquals(string left, string right)
    {
        try
        {
            return Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

internal sealed class SendToShortcutManager
{
    private readonly ISendToShortcutStore _store;

    public SendToShortcutManager(ISendToShortcutStore store)
    {
        _store = store;
    }

    public void Ensure(SendToShortcutSpec desired)
    {
        ArgumentNullException.ThrowIfNull(desired);
        SendToShortcutSpec? actual;
        // A failed read is treated like a missing shortcut, so an unreadable link is replaced
        // rather than stopping registration.
        try { actual = _store.Read(desired.ShortcutPath); }
        catch { actual = null; }
        if (actual is not null && desired.Matches(actual)) return;
        _store.Write(desired);
    }
}

internal static class SendToIntegration
{
    private const string ShortcutName = "TorroRa.lnk";

    public static void EnsureRegistered()
    {
        var executablePath = Environment.ProcessPath;
        // This throws rather than write a shortcut whose target cannot be found.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            throw new InvalidOperationException("current executable path is unavailable");
        var sendToDirectory = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
        if (string.IsNullOrWhiteSpace(sendToDirectory))
            throw new InvalidOperationException("SendTo folder is unavailable");
        var desired = BuildDesired(executablePath, sendToDirectory, AppContext.BaseDirectory);
        var manager = new SendToShortcutManager(new WindowsShellLinkStore());
        manager.Ensure(desired);
    }

    internal static SendToShortcutSpec BuildDesired(string executablePath, string sendToDirectory, string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sendToDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        return new SendToShortcutSpec(
            Path.Combine(sendToDirectory, ShortcutName),
            executablePath,
            string.Empty,
            "Send with TorroRa",
            Path.GetDirectoryName(executablePath) ?? baseDirectory,
            WindowsToastRegistrationAdapter.ResolveShortcutIconPath(executablePath, baseDirectory),
            0);
    }
}
