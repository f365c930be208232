/*
 * Declares a reversible string transform that protects secret values stored at rest.
 */
namespace TorroRa.Core.State;

using TorroRa.Core.History;

/// <summary>
/// Protects secret strings at rest.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plaintext);
    string Unprotect(string protectedValue);
}
