/*
 * Declares the call that fetches sender account status with the device secret.
 */
namespace TorroRa.Core.Net;

/// <summary>Sender account status.</summary>
public interface IAccountRelayApi
{
    Task<AccountStatusResponse> AccountStatusAsync(string deviceSecret, CancellationToken ct);
}
