using Noise;

namespace SirketAnaliz.Host.Noise;

/// <summary>Dükkanın Noise XX responder tarafı. Eşleşme sırasında m1'i
/// okur, m2'yi üretir, m3 ile handshake'i tamamlar; sonunda telefonun
/// statik açık anahtarı ve handshake hash'i elde edilir. Transport
/// kullanılmaz.</summary>
public sealed class NoiseResponder : IDisposable
{
    private const string CipherSuiteAdi =
        "Noise_XX_25519_ChaChaPoly_SHA256";

    private static readonly Protocol Protokol = Protocol.Parse(
        CipherSuiteAdi.AsSpan());

    private HandshakeState? _el;
    private byte[]? _hsHash;
    private byte[]? _remoteStatic;
    private Transport? _transport;

    public byte[]? HandshakeHash => _hsHash;

    public byte[]? PubTelefon => _remoteStatic;

    public bool M2Uretildi { get; private set; }

    public bool Tamamlandi =>
        _hsHash is not null && _remoteStatic is not null;

    /// <summary>Responder'ı dükkan statik özel anahtarı ve prologue ile
    /// başlatır; prologue iki tarafta aynı değilse handshake çözülemez.</summary>
    public void Baslat(byte[] ozelAnahtar, byte[] prologue)
    {
        if (_el is not null)
            throw new InvalidOperationException(
                "Responder zaten başlatılmış.");

        _el = Protokol.Create(
            false,
            prologue,
            ozelAnahtar);
    }

    /// <summary>Telefon m1'i okur; m2'yi (yanıt) üretir. m1 çözülemezse
    /// Noise ReadMessage exception fırlatır.</summary>
    public byte[] M2Hazirla(byte[] m1)
    {
        if (_el is null)
            throw new InvalidOperationException(
                "Önce Baslat çağrılmalı.");
        if (M2Uretildi)
            throw new InvalidOperationException(
                "m2 zaten üretildi.");

        // The 16-byte floor keeps the payload buffer non-empty when m1 is very short.
        var oku = new byte[Math.Max(16, m1.Length)];
        _el.ReadMessage(m1.AsSpan(), oku.AsSpan());

        var yaz = new byte[1024];
        (int boyut, _, _) = _el.WriteMessage(
            ReadOnlySpan<byte>.Empty, yaz.AsSpan());

        // In XX, m2 does not finish the handshake; the phone's static key only arrives in m3.
        M2Uretildi = true;

        return yaz[..boyut];
    }

    /// <summary>m3 okur; decrypt geçerse handshake tamamlanmış sayılır.
    /// Ortaya çıkan transport kullanılmadığı için hemen kapatılır.</summary>
    public void M3Tamamla(byte[] m3)
    {
        if (_el is null)
            throw new InvalidOperationException(
                "Önce Baslat çağrılmalı.");
        // The order m1 → m2 → m3 is enforced here because reading m3 out of sequence would corrupt
        // the handshake state.
        if (!M2Uretildi)
            throw new InvalidOperationException(
                "m2 üretilmemiş; m3 sırası gelmedi.");
        if (Tamamlandi)
            throw new InvalidOperationException(
                "m3 zaten okundu.");

        var oku = new byte[Math.Max(16, m3.Length)];
        (int _, byte[]? hash, Transport? tr) = _el.ReadMessage(
            m3.AsSpan(), oku.AsSpan());

        // m3 is the final XX message, so reading it must complete the handshake.
        if (hash is null || tr is null)
            throw new InvalidOperationException(
                "Noise XX m3 sonrası handshake tamamlanmadı.");

        _hsHash = hash;
        _remoteStatic = _el.RemoteStaticPublicKey.ToArray();
        _transport = tr;
        // Pairing only needs the phone key and the handshake hash, so the transport keys are
        // discarded at once.
        _transport.Dispose();
        _transport = null;
    }

    /// <summary>Handshake hash'inin küçük harfli hex hâli.</summary>
    public string? HandshakeHashHex()
        => _hsHash is null
            ? null
            : Convert.ToHexString(_hsHash).ToLowerInvariant();

    /// <summary>Telefon statik açık anahtarının URL-safe (unpadded)
    /// base64 hâli.</summary>
    public string? PubTelefonB64Url()
        => _remoteStatic is null ? null : Base64Url(_remoteStatic);

    /// <summary>
    /// Same fingerprint format as NoiseIKResponder.PubTelefonFp, so devices paired over XX are
    /// found by IK lookups.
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
        // HandshakeHash and PubTelefon expose these same arrays, so zeroing here also clears the
        // copies callers hold.
        if (_hsHash is not null)
            System.Security.Cryptography.CryptographicOperations
                .ZeroMemory(_hsHash);
        if (_remoteStatic is not null)
            System.Security.Cryptography.CryptographicOperations
                .ZeroMemory(_remoteStatic);
    }

    private static string Base64Url(byte[] b)
        => Convert.ToBase64String(b)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
