/*
 * Stand-in for the Geralt library, which is served only for .NET 10 and cannot load on net48 or
 * Mono. Only the members PocketCrypto calls are here; the cryptography itself is done by libsodium
 * through Sodium.Core (X25519 scalar multiplication and XChaCha20-Poly1305 AEAD).
 */
using System.Security.Cryptography;
using Sodium;

namespace Geralt;

public static class X25519
{
    public static void GenerateKeyPair(Span<byte> privateKey, Span<byte> publicKey)
    {
        var secret = SodiumCore.GetRandomBytes(privateKey.Length);
        secret.CopyTo(privateKey);
        ScalarMult.Base(secret).CopyTo(publicKey);
    }

    public static void ComputeSharedSecret(Span<byte> sharedSecret, ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey)
    {
        ScalarMult.Mult(privateKey.ToArray(), peerPublicKey.ToArray()).CopyTo(sharedSecret);
    }
}

public static class XChaCha20Poly1305
{
    public static void Encrypt(Span<byte> ciphertext, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData = default)
    {
        SecretAeadXChaCha20Poly1305.Encrypt(plaintext.ToArray(), nonce.ToArray(), key.ToArray(), associatedData.ToArray())
            .CopyTo(ciphertext);
    }

    /// <summary>Throws CryptographicException when the ciphertext, nonce, key or data do not match.</summary>
    public static void Decrypt(Span<byte> plaintext, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData = default)
    {
        byte[] opened;
        try
        {
            opened = SecretAeadXChaCha20Poly1305.Decrypt(ciphertext.ToArray(), nonce.ToArray(), key.ToArray(), associatedData.ToArray());
        }
        catch (Exception error) when (error is not CryptographicException)
        {
            throw new CryptographicException("Authentication failed.", error);
        }
        opened.CopyTo(plaintext);
    }
}
