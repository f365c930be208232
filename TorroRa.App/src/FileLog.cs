/*
 * Appends one timestamped line per message, creating the state directory first. The lock
 * serializes appends within this process, and every failure is swallowed.
 */
namespace TorroRa.App;

public static class FileLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(AppConfig.StateDirectory);
            var line = $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}";
            lock (Gate)
            {
                File.AppendAllText(AppConfig.LogPath, line);
            }
        }
        catch
        {
            // Logging must never block file sending.
        }
    }
}
