/*
 * Decides whether local history is available from the cached AccountPlanCache, and chooses which
 * cache to keep after a refresh. Evaluate returns one of three states and reports a missing cache
 * separately from a non-paid plan. KeepLastGood adopts a refreshed cache only when it passes
 * HasValidLimits. Paid status and limit validity come from the cache type itself, and the
 * free-plan check is delegated to AccountPlans.
 */
using TorroRa.Core.State;

namespace TorroRa.Core.History;

/// <summary>
/// Pure, client-declared entitlement seam for local history. Runtimes gate how
/// many local rows they expose based on this.
/// </summary>
public static class HistoryEntitlement
{
    /// <summary>
    /// The fail-closed free plan.
    /// </summary>
    public const string FreePlan = "free";

    /// <summary>
    /// Evaluates local history access from client-cached merged plan data.
    /// <list type="bullet">
    ///   <item><description>No cached plan at all — <see cref="HistoryAccess.Unknown"/>.
    ///   Callers must not fall back to the free plan here; absence of trusted
    ///   data is distinct from a known free plan.</description></item>
    ///   <item><description>A plan that is not a paid plan — <see cref="HistoryAccess.Locked"/>.</description></item>
    ///   <item><description>A paid plan — <see cref="HistoryAccess.Unlocked"/>.</description></item>
    /// </list>
    /// </summary>
    public static HistoryAccess Evaluate(AccountPlanCache? plan)
    {
        if (plan is null)
        {
            return HistoryAccess.Unknown;
        }

        if (!plan.IsPaidPlan)
        {
            // Known free plan (or unknown plan name, which fails closed here the
            // same way): locked, regardless of whether cached limits are valid.
            return HistoryAccess.Locked;
        }

        // Only IsPaidPlan is consulted. HasValidLimits plays no part in Evaluate, so a paid plan
        // unlocks whatever its cached limits are.
        return HistoryAccess.Unlocked;
    }

    /// <summary>
    /// True when <paramref name="plan"/> is the free plan, as decided by
    /// <see cref="AccountPlans.IsFree"/>.
    /// </summary>
    public static bool IsFreePlan(string? plan) => AccountPlans.IsFree(plan);

    /// <summary>
    /// Refresh-failure policy for the client-cached merged-plan response:
    /// returns <paramref name="cached"/> unchanged when
    /// <paramref name="refreshed"/> is null or fails the client-side cached-limits
    /// validity check, and <paramref name="refreshed"/> otherwise. Never mutates
    /// or clears <paramref name="cached"/>, so a transient refresh failure can
    /// never reset an already-trusted paid history limit back to the free one.
    /// </summary>
    public static AccountPlanCache? KeepLastGood(AccountPlanCache? cached, AccountPlanCache? refreshed)
    {
        // A null or invalid refresh returns the previous value, which may itself be null. For
        // example, a cached paid plan plus an invalid refresh keeps the paid plan, and a null
        // cache plus an invalid refresh stays null.
        if (refreshed is null || !refreshed.HasValidLimits)
        {
            return cached;
        }

        return refreshed;
    }
}
