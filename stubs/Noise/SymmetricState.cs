// Stand-in for the Noise.NET library (the Noise namespace), written from the Noise Protocol
// Framework specification (revision 34) for this project's tests and tries.

using System.Security.Cryptography;
using System.Text;

namespace Noise;

/// <summary>The SymmetricState of spec section 5.2 with SHA256 as HASH (section 12.5) and the
/// HMAC-SHA256 based HKDF of section 4.3.</summary>
internal sealed class SymmetricState : IDisposable
{
    public const int HashLength = 32;

    private readonly CipherState _cipher = new();
    private readonly byte[] _ck = new byte[HashLength];
    private readonly byte[] _h = new byte[HashLength];

    /// <summary>InitializeSymmetric(protocol_name).</summary>
    public SymmetricState(string protocolName)
    {
        var name = Encoding.ASCII.GetBytes(protocolName);
        if (name.Length <= HashLength)
            name.CopyTo(_h, 0);                 // padded with zero bytes to HASHLEN
        else
            SHA256.HashData(name, _h);
        _h.CopyTo(_ck, 0);
    }

    public bool HasKey => _cipher.HasKey;

    /// <summary>A copy of h, the handshake hash.</summary>
    public byte[] HandshakeHash => (byte[])_h.Clone();

    /// <summary>MixKey(input_key_material): ck, temp_k = HKDF(ck, ikm, 2).</summary>
    public void MixKey(ReadOnlySpan<byte> inputKeyMaterial)
    {
        var (ck, tempK) = Hkdf(_ck, inputKeyMaterial);
        ck.CopyTo(_ck, 0);
        _cipher.InitializeKey(tempK);
        CryptographicOperations.ZeroMemory(ck);
        CryptographicOperations.ZeroMemory(tempK);
    }

    /// <summary>MixHash(data): h = HASH(h || data).</summary>
    public void MixHash(ReadOnlySpan<byte> data)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        sha.AppendData(_h);
        sha.AppendData(data);
        sha.GetHashAndReset(_h);
    }

    /// <summary>EncryptAndHash(plaintext): encrypts with h as associated data into
    /// <paramref name="output"/>, then mixes the ciphertext into h.</summary>
    public int EncryptAndHash(ReadOnlySpan<byte> plaintext, Span<byte> output)
    {
        int written = _cipher.EncryptWithAd(_h, plaintext, output);
        MixHash(output[..written]);
        return written;
    }

    /// <summary>DecryptAndHash(ciphertext): decrypts with h as associated data into
    /// <paramref name="output"/>, then mixes the ciphertext into h.</summary>
    public int DecryptAndHash(ReadOnlySpan<byte> ciphertext, Span<byte> output)
    {
        int read = _cipher.DecryptWithAd(_h, ciphertext, output);
        MixHash(ciphertext);
        return read;
    }

    /// <summary>Split(): the two CipherStates for transport, initiator-to-responder first.</summary>
    public (CipherState C1, CipherState C2) Split()
    {
        var (k1, k2) = Hkdf(_ck, ReadOnlySpan<byte>.Empty);
        var c1 = new CipherState();
        var c2 = new CipherState();
        c1.InitializeKey(k1);
        c2.InitializeKey(k2);
        CryptographicOperations.ZeroMemory(k1);
        CryptographicOperations.ZeroMemory(k2);
        return (c1, c2);
    }

    /// <summary>HKDF(chaining_key, input_key_material, 2) of spec section 4.3.</summary>
    private static (byte[] Output1, byte[] Output2) Hkdf(
        ReadOnlySpan<byte> chainingKey, ReadOnlySpan<byte> inputKeyMaterial)
    {
        Span<byte> tempKey = stackalloc byte[HashLength];
        HMACSHA256.HashData(chainingKey, inputKeyMaterial, tempKey);

        Span<byte> buffer = stackalloc byte[HashLength + 1];
        buffer[0] = 0x01;
        var output1 = HMACSHA256.HashData(tempKey, buffer[..1]);
        output1.CopyTo(buffer);
        buffer[HashLength] = 0x02;
        var output2 = HMACSHA256.HashData(tempKey, buffer);

        CryptographicOperations.ZeroMemory(tempKey);
        CryptographicOperations.ZeroMemory(buffer);
        return (output1, output2);
    }

    public void Dispose()
    {
        _cipher.Dispose();
        CryptographicOperations.ZeroMemory(_ck);
        CryptographicOperations.ZeroMemory(_h);
    }
}
