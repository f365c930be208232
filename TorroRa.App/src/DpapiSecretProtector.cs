/*
 * Round-trips a string as UTF-8 bytes, then DPAPI, then Base64 text. Unprotect reverses these
 * steps in the opposite order.
 */
using System.Security.Cryptography;
using System.Text;
using TorroRa.Core.State;

namespace TorroRa.App;

/// <summary>
/// User-scope DPAPI for persisted secret strings; the protected bytes are kept
/// as Base64. Only the same Windows user can unprotect them.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Changing these bytes makes every stored secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("torrora-v1-dpapi");

    public string Protect(string plaintext)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string protectedValue)
    {
        // Invalid Base64 throws FormatException before DPAPI is reached. Wrong entropy, or another
        // user, throws CryptographicException.
        var plaintext = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plaintext);
    }
}
