/*
 * Builds a relay HttpClient that hands 3xx replies back to the caller instead of following them,
 * and resolves relative request paths against a given base address.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

/// <summary>
/// Pair of <see cref="HttpClient"/> + the underlying <see cref="HttpClientHandler"/>
/// (various platform-specific knobs live on the latter, which is why we keep both).
/// </summary>
public sealed record RelayHttpStack(HttpClient Client, HttpClientHandler Handler);

/// <summary>
/// HttpClient factory for the relay. It sets:
///  * <c>AllowAutoRedirect = false</c>
///  * the caller-set base address so every request can use relative paths.
/// </summary>
public static class RelayHttpClient
{
    /// <summary>
    /// Build a fresh <see cref="HttpClient"/> with <c>AllowAutoRedirect</c>
    /// disabled and <c>BaseAddress</c> set.
    /// </summary>
    public static RelayHttpStack Create(string baseAddress)
    {
        // A null, empty or whitespace address throws here, before any handler is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseAddress);
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // The base address must be absolute, so a relative string such as "api/items" makes new
        // Uri throw.
        var client = new HttpClient(handler) { BaseAddress = new Uri(baseAddress) };
        return new RelayHttpStack(client, handler);
    }
}
