/*
 * Stand-in for the Geralt library, which is served only for .NET 10 and cannot load on net48 or
 * Mono. Only the members PocketCrypto calls are here; the cryptography itself is done by libsodium
 * (Debian's libsodium23): X25519 scalar multiplication and XChaCha20-Poly1305 AEAD.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Geralt;

internal static unsafe class Native
{
    private const string Library = "libsodium";

    static Native()
    {
        if (sodium_init() < 0) throw new CryptographicException("libsodium could not be initialized.");
    }

    [DllImport(Library)] private static extern int sodium_init();
    [DllImport(Library)] public static extern void randombytes_buf(byte* buffer, UIntPtr size);
    [DllImport(Library)] public static extern int crypto_scalarmult_base(byte* q, byte* n);
    [DllImport(Library)] public static extern int crypto_scalarmult(byte* q, byte* n, byte* p);

    [DllImport(Library)]
    public static extern int crypto_aead_xchacha20poly1305_ietf_encrypt(
        byte* c, out ulong clen, byte* m, ulong mlen, byte* ad, ulong adlen, byte* nsec, byte* npub, byte* k);

    [DllImport(Library)]
    public static extern int crypto_aead_xchacha20poly1305_ietf_decrypt(
        byte* m, out ulong mlen, byte* nsec, byte* c, ulong clen, byte* ad, ulong adlen, byte* npub, byte* k);

    public static void Require(bool condition, string message)
    {
        if (!condition) throw new ArgumentException(message);
    }
}

public static unsafe class X25519
{
    public const int KeySize = 32;

    /// <summary>The public key is filled first, as KeyPair(PublicKey, PrivateKey) receives it.</summary>
    public static void GenerateKeyPair(Span<byte> publicKey, Span<byte> privateKey)
    {
        Native.Require(publicKey.Length == KeySize && privateKey.Length == KeySize, "Keys must be 32 bytes.");
        fixed (byte* pub = publicKey)
        fixed (byte* priv = privateKey)
        {
            Native.randombytes_buf(priv, (UIntPtr)KeySize);
            Native.crypto_scalarmult_base(pub, priv);
        }
    }

    public static void ComputeSharedSecret(Span<byte> sharedSecret, ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey)
    {
        Native.Require(sharedSecret.Length == KeySize && privateKey.Length == KeySize && peerPublicKey.Length == KeySize,
            "Keys must be 32 bytes.");
        fixed (byte* shared = sharedSecret)
        fixed (byte* priv = privateKey)
        fixed (byte* peer = peerPublicKey)
        {
            if (Native.crypto_scalarmult(shared, priv, peer) != 0)
                throw new CryptographicException("Invalid public key.");
        }
    }
}

public static unsafe class XChaCha20Poly1305
{
    public const int KeySize = 32;
    public const int NonceSize = 24;
    public const int TagSize = 16;

    public static void Encrypt(Span<byte> ciphertext, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData = default)
    {
        Check(ciphertext.Length - TagSize, plaintext.Length, nonce, key);
        fixed (byte* c = ciphertext)
        fixed (byte* m = plaintext)
        fixed (byte* ad = associatedData)
        fixed (byte* n = nonce)
        fixed (byte* k = key)
        {
            Native.crypto_aead_xchacha20poly1305_ietf_encrypt(
                c, out _, m, (ulong)plaintext.Length, ad, (ulong)associatedData.Length, null, n, k);
        }
    }

    /// <summary>Throws CryptographicException when the ciphertext, nonce, key or data do not match.</summary>
    public static void Decrypt(Span<byte> plaintext, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> key, ReadOnlySpan<byte> associatedData = default)
    {
        Check(plaintext.Length, ciphertext.Length - TagSize, nonce, key);
        fixed (byte* m = plaintext)
        fixed (byte* c = ciphertext)
        fixed (byte* ad = associatedData)
        fixed (byte* n = nonce)
        fixed (byte* k = key)
        {
            if (Native.crypto_aead_xchacha20poly1305_ietf_decrypt(
                    m, out _, null, c, (ulong)ciphertext.Length, ad, (ulong)associatedData.Length, n, k) != 0)
            {
                throw new CryptographicException("Authentication failed.");
            }
        }
    }

    private static void Check(int plaintextLength, int expectedLength, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> key)
    {
        Native.Require(plaintextLength == expectedLength && plaintextLength >= 0, "Plaintext and ciphertext lengths do not match.");
        Native.Require(nonce.Length == NonceSize, "Nonce must be 24 bytes.");
        Native.Require(key.Length == KeySize, "Key must be 32 bytes.");
    }
}
