namespace TorroRa.Core.Crypto;

/// <summary>A public and private key pair.</summary>
public sealed record KeyPair(byte[] PublicKey, byte[] PrivateKey);
