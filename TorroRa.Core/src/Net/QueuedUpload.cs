namespace TorroRa.Core.Net;

/// <summary>
/// A desktop upload waiting for relay space, paired with the attempt counter used to bound
/// retries.
/// </summary>
/// <param name="Request">The upload to deliver.</param>
/// <param name="DeviceSecret">The peer's device secret, captured at enqueue time.</param>
/// <param name="Attempt">1 for the first try, +1 per re-enqueue.</param>
public sealed record QueuedUpload(CreateItemRequest Request, string DeviceSecret, int Attempt);
