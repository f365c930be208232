/*
 * Declares listing item metadata up to a limit, optionally after a since marker.
 */
namespace TorroRa.Core.Net;

public interface IItemHistoryRelayApi
{
    Task<IReadOnlyList<ItemMetadataResponse>> ListItemsSinceAsync(int limit, string? since, string deviceSecret, CancellationToken ct);
}
