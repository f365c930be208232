/*
 * Declares the relay call that fetches one item's preview by its id.
 */
namespace TorroRa.Core.Net;

/// <summary>Fetches a small preview of an item.</summary>
public interface IItemPreviewRelayApi
{
    Task<ItemPreviewResponse> GetItemPreviewAsync(string itemId, string deviceSecret, CancellationToken ct);
}
