/*
 * Declares a reversible byte transform that protects and unprotects stored history blobs.
 */
namespace TorroRa.Core.History;

/// <summary>Data-protection boundary for history blobs.</summary>
public interface IBlobProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedBytes);
}
