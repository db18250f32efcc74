// Stand-in for the Noise.NET library (the Noise namespace), written from the Noise Protocol
// Framework specification (revision 34) for this project's tests and tries.

using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Noise;

/// <summary>The CipherState of spec section 5.1 with the ChaChaPoly cipher functions of
/// section 12.3: ChaCha20-Poly1305 whose 96-bit nonce is 32 zero bits followed by the
/// little-endian 64-bit counter n.</summary>
internal sealed class CipherState : IDisposable
{
    public const int TagLength = 16;
    public const int KeyLength = 32;

    private ChaCha20Poly1305? _aead;
    private ulong _n;

    public bool HasKey => _aead is not null;

    /// <summary>InitializeKey(key): sets k and n = 0.</summary>
    public void InitializeKey(ReadOnlySpan<byte> key)
    {
        _aead?.Dispose();
        _aead = new ChaCha20Poly1305(key);
        _n = 0;
    }

    /// <summary>EncryptWithAd(ad, plaintext) into <paramref name="output"/>; returns the
    /// number of bytes written (plaintext length, plus 16 when there is a key).</summary>
    public int EncryptWithAd(ReadOnlySpan<byte> ad, ReadOnlySpan<byte> plaintext, Span<byte> output)
    {
        if (_aead is null)
        {
            plaintext.CopyTo(output);
            return plaintext.Length;
        }
        // The nonce 2^64-1 is reserved (spec section 5.1), so n may not reach it.
        if (_n == ulong.MaxValue)
            throw new InvalidOperationException("Nonce space exhausted; the key must not be used again.");
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce);
        _aead.Encrypt(nonce, plaintext, output[..plaintext.Length],
            output.Slice(plaintext.Length, TagLength), ad);
        _n++;
        return plaintext.Length + TagLength;
    }

    /// <summary>DecryptWithAd(ad, ciphertext) into <paramref name="output"/>; returns the
    /// plaintext length. On an authentication failure n is left unchanged and a
    /// <see cref="CryptographicException"/> is thrown.</summary>
    public int DecryptWithAd(ReadOnlySpan<byte> ad, ReadOnlySpan<byte> ciphertext, Span<byte> output)
    {
        if (_aead is null)
        {
            ciphertext.CopyTo(output);
            return ciphertext.Length;
        }
        if (_n == ulong.MaxValue)
            throw new InvalidOperationException("Nonce space exhausted; the key must not be used again.");
        if (ciphertext.Length < TagLength)
            throw new CryptographicException("Ciphertext is shorter than the authentication tag.");
        int length = ciphertext.Length - TagLength;
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce);
        _aead.Decrypt(nonce, ciphertext[..length], ciphertext[length..], output[..length], ad);
        _n++;
        return length;
    }

    private void Nonce(Span<byte> nonce)
    {
        nonce[..4].Clear();
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], _n);
    }

    public void Dispose()
    {
        _aead?.Dispose();
        _aead = null;
    }
}
