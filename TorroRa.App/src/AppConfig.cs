/*
 * Where the tray app finds its relay and keeps its files. The relay URL comes from the
 * TORRORA_RELAY_URL environment variable or the RelayUrl setting in TorroRa.exe.config; the data
 * folder from TORRORA_DATA_DIR, else the per-user local application data folder.
 */
using System.Configuration;

namespace TorroRa.App;

internal static class AppConfig
{
    public static string RelayUrl { get; } =
        Environment.GetEnvironmentVariable("TORRORA_RELAY_URL") is { Length: > 0 } url
            ? url
            : ConfigurationManager.AppSettings["RelayUrl"] ?? throw new ConfigurationErrorsException("RelayUrl is not set.");

    public static string StateDirectory { get; } =
        Environment.GetEnvironmentVariable("TORRORA_DATA_DIR") is { Length: > 0 } directory
            ? Path.GetFullPath(directory)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroRa");

    public static string StatePath => Path.Combine(StateDirectory, "state.json");
    public static string LogPath => Path.Combine(StateDirectory, "torrora.log");
    public static string HistoryDatabasePath => Path.Combine(StateDirectory, "history.db");

    public static string DownloadsDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TorroRa");
}
