/*
 * Derives symmetric keys from an X25519 key exchange plus a pairing token, then uses
 * XChaCha20-Poly1305 to unwrap an account key, encrypt small items and encrypt the chunks of large
 * items. Both key derivations start from the same shared secret and salt and differ only in the
 * HKDF info string, so the item key and the wrap key come out unrelated. Every encrypted form is
 * laid out as a 24-byte nonce followed by ciphertext ending in a 16-byte tag. Each form
 * authenticates extra data: the pairing token for envelopes, the item id for items, and the item
 * id, index, count and size for chunks. Opening a form with different extra data fails
 * authentication.
 */
using System.Security.Cryptography;
using System.Text;
using Geralt;

namespace TorroRa.Core.Crypto;

public static class PocketCrypto
{
    public const string ItemKeyInfo = "torrora-v1-item-key";
    public const string KeyEnvelopeInfo = "torrora-v1-key-envelope";
    public const int ItemKeySize = 32;
    public const int KeyEnvelopeNonceSize = 24;
    public const int KeyEnvelopeTagSize = 16;
    /// <summary>
    /// 24 + 32 + 16 = 72 bytes: the nonce, the wrapped 32-byte key and the tag.
    /// </summary>
    public const int KeyEnvelopeWireSize = KeyEnvelopeNonceSize + ItemKeySize + KeyEnvelopeTagSize;

    public static KeyPair GenerateKeyPair()
    {
        var publicKey = new byte[ItemKeySize];
        var privateKey = new byte[ItemKeySize];
        X25519.GenerateKeyPair(publicKey, privateKey);
        return new KeyPair(publicKey, privateKey);
    }

    public static byte[] ComputeSharedSecret(byte[] ownPrivateKey, byte[] peerPublicKey)
    {
        var sharedSecret = new byte[ItemKeySize];
        X25519.ComputeSharedSecret(sharedSecret, ownPrivateKey, peerPublicKey);
        return sharedSecret;
    }

    public static byte[] DeriveItemKey(byte[] ownPrivateKey, byte[] peerPublicKey, string pairingToken)
    {
        var sharedSecret = ComputeSharedSecret(ownPrivateKey, peerPublicKey);
        // The salt is the SHA-256 hash of the pairing token, so both peers must hold the same
        // token as well as matching key pairs to reach the same key.
        var salt = SHA256.HashData(Encoding.UTF8.GetBytes(pairingToken));
        var info = Encoding.UTF8.GetBytes(ItemKeyInfo);
        return HkdfSha256(sharedSecret, ItemKeySize, salt, info);
    }

    /// <summary>HKDF-SHA256 (RFC 5869), which .NET Framework does not have: extract, then expand.</summary>
    private static byte[] HkdfSha256(byte[] inputKey, int length, byte[] salt, byte[] info)
    {
        using var extract = new HMACSHA256(salt);
        using var expand = new HMACSHA256(extract.ComputeHash(inputKey));
        var output = new byte[length];
        var block = Array.Empty<byte>();
        for (var (offset, counter) = (0, (byte)1); offset < length; offset += block.Length, counter++)
        {
            block = expand.ComputeHash([.. block, .. info, counter]);
            Buffer.BlockCopy(block, 0, output, offset, Math.Min(block.Length, length - offset));
        }
        return output;
    }

    public static byte[] DeriveKeyEnvelopeWrapKey(byte[] ownPrivateKey, byte[] peerPublicKey, string pairingToken)
    {
        var sharedSecret = ComputeSharedSecret(ownPrivateKey, peerPublicKey);
        var salt = SHA256.HashData(Encoding.UTF8.GetBytes(pairingToken));
        // Only this info string separates the wrap key from the item key derived in DeriveItemKey.
        var info = Encoding.UTF8.GetBytes(KeyEnvelopeInfo);
        return HkdfSha256(sharedSecret, ItemKeySize, salt, info);
    }

    public static byte[] UnwrapKeyEnvelope(string keyEnvelopeB64, byte[] ownPrivateKey, byte[] peerPublicKey, string pairingToken)
    {
        byte[] wire;
        try
        {
            wire = Convert.FromBase64String(keyEnvelopeB64);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("Key envelope is not valid standard base64.", exception);
        }

        // The input is encoded again and compared with the original. This rejects strings that
        // decode to the same bytes but are written differently, such as strings with embedded
        // whitespace, so each envelope has exactly one accepted text form.
        if (Convert.ToBase64String(wire) != keyEnvelopeB64)
        {
            throw new CryptographicException("Key envelope must be canonical standard padded base64.");
        }

        // Checking the length first ensures the slices below always yield a 24-byte nonce and 48
        // bytes of ciphertext plus tag.
        if (wire.Length != KeyEnvelopeWireSize)
        {
            throw new CryptographicException($"Key envelope must be exactly {KeyEnvelopeWireSize} bytes.");
        }

        var nonce = wire.AsSpan(0, KeyEnvelopeNonceSize).ToArray();
        var ciphertext = wire.AsSpan(KeyEnvelopeNonceSize).ToArray();
        var wrapKey = DeriveKeyEnvelopeWrapKey(ownPrivateKey, peerPublicKey, pairingToken);
        var plaintext = new byte[ItemKeySize];
        // The pairing token is also bound as additional data, so an envelope opens only under the
        // token it was wrapped with.
        var additionalData = Encoding.UTF8.GetBytes(pairingToken);
        try
        {
            XChaCha20Poly1305.Decrypt(plaintext, ciphertext, nonce, wrapKey, additionalData);
        }
        catch (Exception exception) when (exception is not CryptographicException)
        {
            throw new CryptographicException("Key envelope authentication failed.", exception);
        }

        if (plaintext.Length != ItemKeySize)
        {
            throw new CryptographicException($"Unwrapped account item key must be {ItemKeySize} bytes.");
        }

        return plaintext;
    }

    public static (byte[] Nonce, byte[] Ciphertext) Encrypt(byte[] plaintext, byte[] itemKey, string itemId, byte[]? nonce = null)
    {
        // A fresh random nonce is drawn per call unless one is supplied. XChaCha20's 24-byte nonce
        // makes random choice practical.
        nonce ??= RandomNumberGenerator.GetBytes(KeyEnvelopeNonceSize);
        // The output is 16 bytes longer than the input for the tag. For example, a 10-byte
        // plaintext gives 26 bytes.
        var ciphertext = new byte[plaintext.Length + KeyEnvelopeTagSize];
        var additionalData = Encoding.UTF8.GetBytes(itemId);
        XChaCha20Poly1305.Encrypt(ciphertext, plaintext, nonce, itemKey, additionalData);
        return (nonce, ciphertext);
    }

    public static byte[] Decrypt(byte[] nonce, byte[] ciphertext, byte[] itemKey, string itemId)
    {
        // This reverses the tag overhead. A ciphertext shorter than 16 bytes gives a negative
        // array size, and the allocation throws OverflowException.
        var plaintext = new byte[ciphertext.Length - KeyEnvelopeTagSize];
        var additionalData = Encoding.UTF8.GetBytes(itemId);
        XChaCha20Poly1305.Decrypt(plaintext, ciphertext, nonce, itemKey, additionalData);
        return plaintext;
    }

    public static string EncryptToWireBlob(byte[] plaintext, byte[] itemKey, string itemId)
    {
        var (nonce, ciphertext) = Encrypt(plaintext, itemKey, itemId);
        // For example, a 10-byte plaintext gives 24 + 26 = 50 bytes, which becomes a 68-character
        // base64 string.
        var combined = new byte[nonce.Length + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, nonce.Length, ciphertext.Length);
        return Convert.ToBase64String(combined);
    }

    public static byte[] DecryptWireBlob(string blobB64, byte[] itemKey, string itemId)
    {
        var combined = Convert.FromBase64String(blobB64);
        // 40 bytes is the smallest valid blob: a nonce and a tag around an empty plaintext.
        if (combined.Length < KeyEnvelopeNonceSize + KeyEnvelopeTagSize)
            throw new CryptographicException("Wire blob too short.");
        var nonce = combined.AsSpan(0, KeyEnvelopeNonceSize).ToArray();
        var ciphertext = combined.AsSpan(KeyEnvelopeNonceSize).ToArray();
        return Decrypt(nonce, ciphertext, itemKey, itemId);
    }

    /// <summary>
    /// Encrypt one chunk of a blob item with additional data bound to its item, index, chunk count and total size.
    /// Returns nonce(24) || ciphertext and tag.
    /// </summary>
    public static byte[] EncryptChunk(
        byte[] plaintext,
        byte[] itemKey,
        string itemId,
        int index,
        int chunkCount,
        long totalSizeBytes,
        byte[]? nonce = null)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(itemKey);

        // The plaintext must exactly match the size the protocol assigns to this index, so a chunk
        // can never disagree with its slot in the transfer.
        var expectedLength = Transfers.ChunkedTransferProtocol.GetPlaintextLength(totalSizeBytes, chunkCount, index);
        if (plaintext.Length != expectedLength)
        {
            throw new InvalidDataException($"Chunk {index} plaintext must be exactly {expectedLength} bytes.");
        }

        nonce ??= RandomNumberGenerator.GetBytes(KeyEnvelopeNonceSize);
        // A supplied nonce is length-checked here because the wire layout reserves exactly 24
        // bytes for it.
        if (nonce.Length != KeyEnvelopeNonceSize)
        {
            throw new ArgumentException("Chunk nonce must be exactly 24 bytes.", nameof(nonce));
        }

        // A single buffer holds the output. Encryption writes ciphertext and tag directly after
        // the copied nonce.
        var wire = new byte[KeyEnvelopeNonceSize + plaintext.Length + KeyEnvelopeTagSize];
        nonce.CopyTo(wire, 0);
        // The additional data ties the chunk to its item, position, chunk count and total size. A
        // chunk that is swapped, reordered or taken from another item fails authentication.
        var aad = Transfers.ChunkedTransferProtocol.BuildAad(itemId, index, chunkCount, totalSizeBytes);
        XChaCha20Poly1305.Encrypt(wire.AsSpan(KeyEnvelopeNonceSize), plaintext, nonce, itemKey, aad);
        return wire;
    }

    /// <summary>
    /// Decrypt one downloaded chunk body (nonce(24) || ciphertext and tag).
    /// Any authentication or length failure throws a <see cref="CryptographicException"/>.
    /// </summary>
    public static byte[] DecryptChunk(
        byte[] wire,
        byte[] itemKey,
        string itemId,
        int index,
        int chunkCount,
        long totalSizeBytes)
    {
        ArgumentNullException.ThrowIfNull(wire);
        ArgumentNullException.ThrowIfNull(itemKey);

        // A wrong body length is reported as CryptographicException, matching authentication
        // failures, before any decryption is tried.
        var expectedLength = Transfers.ChunkedTransferProtocol.GetWireLength(totalSizeBytes, chunkCount, index);
        if (wire.Length != expectedLength)
        {
            throw new CryptographicException($"Chunk {index} wire body must be exactly {expectedLength} bytes.");
        }

        var nonceSpan = wire.AsSpan(0, KeyEnvelopeNonceSize);
        var ciphertextSpan = wire.AsSpan(KeyEnvelopeNonceSize);
        // The plaintext length is the wire length minus 40 bytes of nonce and tag.
        var plaintext = new byte[expectedLength - KeyEnvelopeNonceSize - KeyEnvelopeTagSize];
        var aad = Transfers.ChunkedTransferProtocol.BuildAad(itemId, index, chunkCount, totalSizeBytes);

        try
        {
            XChaCha20Poly1305.Decrypt(plaintext, ciphertextSpan, nonceSpan, itemKey, aad);
        }
        catch (Exception exception) when (exception is not CryptographicException)
        {
            throw new CryptographicException($"Chunk {index} authentication failed.", exception);
        }

        return plaintext;
    }
}
