/*
 * Passes bytes to ProtectedData with a fixed entropy and current-user scope, in both directions.
 * Unprotect throws CryptographicException when the data is corrupt or was protected with other
 * entropy or by another user.
 */
using System.Security.Cryptography;
using System.Text;
using TorroRa.Core.History;

namespace TorroRa.App;

/// <summary>
/// User-scope DPAPI for the history's stored bytes, with entropy of its own
/// separate from <see cref="DpapiSecretProtector"/>'s. Null input throws.
/// </summary>
public sealed class DpapiBlobProtector : IBlobProtector
{
    /// <summary>
    /// Changing these bytes makes all history stored so far unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("torrora-v1-history");

    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        return ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedBytes)
    {
        ArgumentNullException.ThrowIfNull(protectedBytes);
        return ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
    }
}
