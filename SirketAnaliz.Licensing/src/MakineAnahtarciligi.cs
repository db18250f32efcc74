/*
 * Keeps a per-machine Ed25519 key pair in the secret store and signs server nonces with it. The
 * pair is created on the first request for the public key. NonceImzala depends on
 * AcikAnahtarBase64 having run at least once, since only that method creates the private key
 * entry.
 */
using NSec.Cryptography;

namespace SirketAnaliz.Licensing;

public sealed class MakineAnahtarciligi
{
    private const string OzelAd = "makine_ed25519_ozel";
    private const string AcikAd = "makine_ed25519_acik";

    private readonly IGizliDepo _depo;

    public MakineAnahtarciligi(IGizliDepo depo)
    {
        _depo = depo;
    }

    /// <summary>
    /// Returns the stored public key if it is non-empty. Otherwise it creates a pair, stores the
    /// private key as standard Base64 and the public key as Base64url, and returns the Base64url
    /// value.
    /// </summary>
    public string AcikAnahtarBase64()
    {
        var mevcut = _depo.Oku(AcikAd);
        if (mevcut is { Length: > 0 })
        {
            return mevcut;
        }

        var parametreler = new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport };
        using var anahtar = Key.Create(SignatureAlgorithm.Ed25519, parametreler);
        var ozel = anahtar.Export(KeyBlobFormat.RawPrivateKey);
        var acik = anahtar.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var ozelB64 = Convert.ToBase64String(ozel);
        var acikB64 = Base64Url(acik);
        _depo.Yaz(OzelAd, ozelB64);
        _depo.Yaz(AcikAd, acikB64);
        return acikB64;
    }

    public byte[] NonceImzala(byte[] nonce)
    {
        // Throws if the store read returns null. The private key is imported again for each
        // signature and disposed afterwards.
        var ozel = Convert.FromBase64String(_depo.Oku(OzelAd)
            ?? throw new InvalidOperationException("Bu makinenin özel anahtarı yok; aktivasyon tekrarlanmalı."));
        var parametreler = new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport };
        using var anahtar = Key.Import(SignatureAlgorithm.Ed25519, ozel, KeyBlobFormat.RawPrivateKey, parametreler);
        return SignatureAlgorithm.Ed25519.Sign(anahtar, nonce);
    }

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is removed.
    /// </summary>
    private static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
