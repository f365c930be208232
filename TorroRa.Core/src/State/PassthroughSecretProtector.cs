/*
 * Both methods return their argument unchanged, so values are stored as given.
 */
namespace TorroRa.Core.State;

public sealed class PassthroughSecretProtector : ISecretProtector
{
    public string Protect(string plaintext) => plaintext;
    public string Unprotect(string protectedValue) => protectedValue;
}
