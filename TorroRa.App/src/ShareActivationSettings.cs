/*
 * Works out the largest item size a share may send by reading the state file's Settings and
 * optional AccountPlan sections. It falls back to 1,048,576 bytes when the file or the Settings
 * section is missing, or when reading or parsing fails.
 */
using System.Text.Json;
using TorroRa.Core.State;

namespace TorroRa.App;

internal static class ShareActivationSettings
{
    public static long LoadMaximumItemBytes(string statePath)
    {
        try
        {
            if (!File.Exists(statePath)) return 1_048_576;
            using var document = JsonDocument.Parse(File.ReadAllText(statePath));
            if (!document.RootElement.TryGetProperty("Settings", out var settingsElement)) return 1_048_576;
            var settings = Settings.FromStateJson(settingsElement);
            // The personal limit is clamped before EffectiveMaxBytes combines it with the cached
            // plan.
            settings.PersonalMaxBytes = Settings.ClampMaxBytes(settings.PersonalMaxBytes);
            AccountPlanCache? cachedPlan = null;
            if (document.RootElement.TryGetProperty("AccountPlan", out var cachedPlanElement))
                cachedPlan = JsonSerializer.Deserialize<AccountPlanCache>(cachedPlanElement.GetRawText());
            return settings.EffectiveMaxBytes(cachedPlan);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            FileLog.Write("share settings read failed: " + exception.Message);
            return 1_048_576;
        }
    }
}
