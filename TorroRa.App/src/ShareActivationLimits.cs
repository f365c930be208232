/*
 * Fixed limits for shares: a maximum file count, a maximum total of staged bytes, and a maximum
 * staging age.
 */
namespace TorroRa.App;

internal static class ShareActivationLimits
{
    public const int MaximumFileCount = 100;
    public const long MaximumTotalStagedBytes = 2_000_000_000;
    public static readonly TimeSpan StaleStagingAge = TimeSpan.FromDays(2);
}
