/*
 * Classifies a plan string, together with the cached plan limits, as free or paid.
 */
namespace TorroRa.Core.State;

public static class AccountPlans
{
    public const string Free = "free";
    public const string Pro = "pro";

    public static bool IsFree(string? plan) => string.IsNullOrWhiteSpace(plan)
        || plan.Trim().Equals(Free, StringComparison.OrdinalIgnoreCase);

    public static bool IsKnownPaid(string? plan) => !string.IsNullOrWhiteSpace(plan)
        && plan.Trim().Equals(Pro, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or "free" is never paid and "pro" always is. Any other name counts as paid only with
    /// valid limits, so "team" with MaxPcs 0 is not paid.
    /// </summary>
    public static bool IsPaid(string? plan, bool hasValidLimits) => !IsFree(plan)
        && (IsKnownPaid(plan) || hasValidLimits);

    public static string Normalize(string? plan) => string.IsNullOrWhiteSpace(plan) ? Free : plan.Trim();
}

public sealed record AccountPlanCache(string Plan, long MaxItemBytes, long? DailyTransferBytes, int MaxPcs, DateTimeOffset FetchedAt)
{
    public bool HasValidLimits => IsValidMaxItemBytes(MaxItemBytes)
        && DailyTransferBytes is null or > 0
        && MaxPcs > 0;
    public bool IsPaidPlan => AccountPlans.IsPaid(Plan, HasValidLimits);

    /// <summary>
    /// Accepts 1 through 2,000,000,000 bytes; zero or a negative value is invalid.
    /// </summary>
    public static bool IsValidMaxItemBytes(long bytes) => bytes is > 0 and <= 2_000_000_000;
}
