// Stand-in for the Noise.NET library (the Noise namespace), written from the Noise Protocol
// Framework specification (revision 34) for this project's tests and tries.

using NSec.Cryptography;

namespace Noise;

/// <summary>The 25519 DH functions of spec section 12.1, handed on to NSec's X25519.
/// Keys are raw 32-byte private scalars and raw 32-byte public keys.</summary>
internal static class Curve25519
{
    public const int KeyLength = 32;

    private static readonly KeyAgreementAlgorithm Algorithm = KeyAgreementAlgorithm.X25519;

    /// <summary>GENERATE_KEYPAIR(): a fresh private key (raw bytes).</summary>
    public static byte[] GeneratePrivateKey()
    {
        using var key = Key.Create(Algorithm, new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
        });
        return key.Export(KeyBlobFormat.RawPrivateKey);
    }

    /// <summary>The public key belonging to a raw private key.</summary>
    public static byte[] PublicKey(ReadOnlySpan<byte> privateKey)
    {
        using var key = Key.Import(Algorithm, privateKey, KeyBlobFormat.RawPrivateKey);
        return key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    /// <summary>DH(key_pair, public_key): the 32-byte X25519 shared secret.</summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The public key is
    /// invalid or the result is all zero.</exception>
    public static byte[] Dh(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> publicKey)
    {
        using var key = Key.Import(Algorithm, privateKey, KeyBlobFormat.RawPrivateKey);
        if (!NSec.Cryptography.PublicKey.TryImport(Algorithm, publicKey, KeyBlobFormat.RawPublicKey,
                out var other) || other is null)
            throw new System.Security.Cryptography.CryptographicException(
                "Invalid X25519 public key.");
        using var secret = Algorithm.Agree(key, other, new SharedSecretCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
        }) ?? throw new System.Security.Cryptography.CryptographicException(
            "X25519 key agreement failed.");
        return secret.Export(SharedSecretBlobFormat.RawSharedSecret);
    }
}
