/*
 * Runs the shop's side of a Noise IK handshake and then encrypts and decrypts with the resulting
 * transport. Calls must come in order: Baslat once with the shop's private key, then M2Hazirla
 * once with the phone's first message, which returns the reply and stores the phone's static key,
 * the handshake hash and the transport; only then do Coz and Sifrele work. Dispose releases both
 * Noise objects and zeroes the stored key and hash.
 */
using Noise;

namespace SirketAnaliz.Host.Noise;

/// <summary>Dükkanın Noise IK responder tarafı. Telefon dükkanın statik
/// açık anahtarını önceden bilir; m1 okunup m2 yazıldığında handshake
/// tamamlanır ve sonraki mesajlar transport üzerinden şifrelenir.</summary>
public sealed class NoiseIKResponder : IDisposable
{
    private const string CipherSuiteAdi = "Noise_IK_25519_ChaChaPoly_SHA256";
    private static readonly Protocol Protokol = Protocol.Parse(CipherSuiteAdi.AsSpan());

    private HandshakeState? _el;
    private Transport? _transport;
    private byte[]? _remoteStatic;
    private byte[]? _hsHash;

    public byte[]? PubTelefon => _remoteStatic;

    public bool Hazir => _transport is not null;

    /// <summary>Responder'ı dükkan statik özel anahtarı ve isteğe bağlı
    /// prologue ile başlatır (prologue yoksa boş).</summary>
    public void Baslat(byte[] ozelAnahtar, byte[]? prologue = null)
    {
        if (_el is not null)
            throw new InvalidOperationException("IK responder zaten başlatılmış.");

        _el = Protokol.Create(
            false,
            prologue ?? Array.Empty<byte>(),
            ozelAnahtar);
    }

    /// <summary>Telefon m1'i okur; m2'yi (yanıt) üretir ve handshake'i
    /// tamamlar. m1 çözülemezse ReadMessage exception fırlatır.</summary>
    public byte[] M2Hazirla(byte[] m1)
    {
        if (_el is null)
            throw new InvalidOperationException("Önce Baslat çağrılmalı.");
        if (_transport is not null)
            throw new InvalidOperationException("m2 zaten üretildi.");

        // The decrypted m1 payload is no longer than m1 itself, and the buffer is at least 64
        // bytes.
        var oku = new byte[Math.Max(64, m1.Length)];
        _el.ReadMessage(m1.AsSpan(), oku.AsSpan());

        var yaz = new byte[1024];
        (int boyut, byte[]? hash, Transport? tr) =
            _el.WriteMessage(ReadOnlySpan<byte>.Empty, yaz.AsSpan());

        // In IK the responder finishes on writing m2, so a missing hash or transport means the
        // handshake did not complete.
        if (hash is null || tr is null)
            throw new InvalidOperationException(
                "Noise IK m2 sonrası handshake tamamlanmadı.");

        _remoteStatic = _el.RemoteStaticPublicKey.ToArray();
        _hsHash = hash;
        _transport = tr;

        return yaz[..boyut];
    }

    /// <summary>Handshake tamamlandıktan sonra gelen şifreli mesajı çözer.</summary>
    public byte[] Coz(byte[] sifreli)
    {
        if (_transport is null)
            throw new InvalidOperationException(
                "Handshake tamamlanmadı; çözülemez.");

        // Decryption removes the authentication tag, so the ciphertext length is enough room for
        // the plaintext.
        var yaz = new byte[sifreli.Length];
        int boyut = _transport.ReadMessage(sifreli.AsSpan(), yaz.AsSpan());
        return yaz[..boyut];
    }

    /// <summary>Düz metni transport üzerinden şifreler.</summary>
    public byte[] Sifrele(byte[] duz)
    {
        if (_transport is null)
            throw new InvalidOperationException(
                "Handshake tamamlanmadı; şifrelenemez.");

        // ChaChaPoly appends a 16-byte tag: 100 bytes of plaintext become a 116-byte message.
        var yaz = new byte[duz.Length + 16];
        int boyut = _transport.WriteMessage(duz.AsSpan(), yaz.AsSpan());
        return yaz[..boyut];
    }

    /// <summary>
    /// The fingerprint is SHA-256 of the phone's raw public key in lowercase hex, 64 characters,
    /// and is null before the handshake completes.
    /// </summary>
    public string? PubTelefonFp()
        => _remoteStatic is null
            ? null
            : Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(_remoteStatic))
              .ToLowerInvariant();

    public void Dispose()
    {
        _el?.Dispose();
        _el = null;
        _transport?.Dispose();
        _transport = null;
        // PubTelefon returns this same array, so after Dispose it reads as zeros.
        if (_remoteStatic is not null)
            System.Security.Cryptography.CryptographicOperations
                .ZeroMemory(_remoteStatic);
        if (_hsHash is not null)
            System.Security.Cryptography.CryptographicOperations
                .ZeroMemory(_hsHash);
    }
}
