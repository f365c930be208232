/*
 * Holds the user's sync switches and upload-size limit, and works out which limit applies once the
 * account plan's limit is known. The limit is a personal byte value plus a nullable follow-plan
 * marker; when the marker is missing, an unchanged historical default counts as following the
 * plan. FromStateJson rebuilds settings from a state-file element and carries an older MaxBytes
 * key over into PersonalMaxBytes. EffectiveMaxBytes then combines those settings with an
 * AccountPlanCache.
 */
using System.Text.Json;
using TorroRa.Core.Hotkeys;

namespace TorroRa.Core.State;

/// <summary>User-facing settings.</summary>
public sealed class Settings
{
    /// <summary>Client guard for the FREE maximum upload size (1 MiB).</summary>
    public const long FreeMaxBytes = 1048576;

    /// <summary>Older default, kept so that an unchanged old settings file can follow the plan.</summary>
    public const long LegacyTenMegabyteMaxBytes = 10485760;

    /// <summary>Client guard for the PRO maximum upload size.</summary>
    public const long ProMaxBytes = 2000000000;

    public bool Paused { get; set; }             // pause syncing without unpairing
    public bool TextOnly { get; set; }           // skip files
    public SendMode SendMode { get; set; }
    public SendShortcut SendShortcut { get; set; }

    /// <summary>
    /// The personal maximum size, in bytes, used when
    /// <see cref="AccountPlanCache.MaxItemBytes"/> is absent or invalid.
    /// </summary>
    public long PersonalMaxBytes { get; set; } = FreeMaxBytes;

    /// <summary>
    /// Whether the limit follows the account plan. When absent, an unchanged historical
    /// default limit is taken to follow the plan.
    /// </summary>
    public bool? FollowPlanLimit { get; set; }

    /// <summary>
    /// With no marker the stored value decides: 10485760 or 1048576 gives true, while a hand-picked
    /// 5000000 gives false.
    /// </summary>
    public bool UsesPlanLimit => FollowPlanLimit ?? IsHistoricalDefaultMaxBytes(PersonalMaxBytes);

    /// <summary>
    /// Plain construction, including deserialisation of JSON without the key, leaves
    /// FollowPlanLimit null, so only this factory sets the marker explicitly.
    /// </summary>
    public static Settings Default() => new() { FollowPlanLimit = true };

    /// <summary>The historical default limits an absent marker stands for.</summary>
    public static bool IsHistoricalDefaultMaxBytes(long configured)
        => configured == FreeMaxBytes || configured == LegacyTenMegabyteMaxBytes;

    /// <summary>Keeps a configured limit within the local guard range.</summary>
    public static long ClampMaxBytes(long configured) => Math.Clamp(configured, FreeMaxBytes, ProMaxBytes);

    /// <summary>
    /// The settings in a state file, reading an older <c>MaxBytes</c> as the personal
    /// limit it actually was.
    /// </summary>
    public static Settings FromStateJson(JsonElement element)
    {
        // A JSON null yields Default(). Keys missing from the object keep the initialisers:
        // PersonalMaxBytes stays FreeMaxBytes and FollowPlanLimit stays null.
        Settings read = JsonSerializer.Deserialize<Settings>(element) ?? Default();
        // A present PersonalMaxBytes always wins. MaxBytes is read only without it, and only if it
        // is an integer, so {"MaxBytes": 5242880} becomes a personal limit of 5242880.
        if (!element.TryGetProperty(nameof(PersonalMaxBytes), out _)
            && element.TryGetProperty("MaxBytes", out JsonElement legacy)
            && legacy.TryGetInt64(out long bytes))
        {
            read.PersonalMaxBytes = bytes;
        }
        return read;
    }

    /// <summary>
    /// The limit this device honours now: the personal limit when the account's is unknown,
    /// the account's while it follows the plan, and otherwise the smaller of the two.
    /// </summary>
    public long EffectiveMaxBytes(AccountPlanCache? account = null)
    {
        long personal = PersonalMaxBytes;
        // An unknown account or a non-positive account limit such as 0 falls back to the personal
        // value.
        if (account is null || account.MaxItemBytes <= 0) return personal;
        // With personal 1048576 and account 2000000000: following the plan gives 2000000000, and
        // not following gives 1048576.
        return UsesPlanLimit ? account.MaxItemBytes : Math.Min(personal, account.MaxItemBytes);
    }
}
