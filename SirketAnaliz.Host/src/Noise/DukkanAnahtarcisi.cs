/*
 * Keeps one persistent X25519 key pair for the shop in a secret store and hands it out: the
 * private key is stored as padded Base64 and the public key as unpadded Base64URL under two fixed
 * store names. StatikAnahtariSagla reuses the stored pair, or generates and writes a new one, and
 * AcikAnahtarBase64Url falls back to that same path.
 */
using NSec.Cryptography;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Host.Noise;

/// <summary>Noise statik anahtarının dükkan tarafı — gizli depoda tutulan
/// kalıcı x25519 çifti. Üretim ve okuma aynı depo anahtarlarıyla bu
/// sınıftan geçer.</summary>
public sealed class DukkanAnahtarcisi
{
    private const string OzelAd = "noise_x25519_ozel";
    private const string AcikAd = "noise_x25519_acik";

    private static readonly KeyAgreementAlgorithm Algoritma = KeyAgreementAlgorithm.X25519;

    private readonly IGizliDepo _depo;

    public DukkanAnahtarcisi(IGizliDepo depo)
    {
        _depo = depo;
    }

    /// <summary>Dükkanın Noise x25519 çifti — yoksa üretir, depoya yazar.</summary>
    public NoiseAnahtarCifti StatikAnahtariSagla()
    {
        string? ozelB64 = _depo.Oku(OzelAd);
        string? acikB64Url = _depo.Oku(AcikAd);

        // Both values must be present; if only one is stored, a fresh pair is generated and
        // overwrites both.
        if (!string.IsNullOrEmpty(ozelB64) && !string.IsNullOrEmpty(acikB64Url))
        {
            byte[] ozel;
            try
            {
                ozel = Convert.FromBase64String(ozelB64);
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(
                    "Noise özel anahtarı bozuk; yerel kurulum yenilenmeli.");
            }
            // An X25519 private key is 32 raw bytes, which is what a 44-character padded Base64
            // value decodes to.
            if (ozel.Length != 32)
                throw new InvalidOperationException("Noise özel anahtarı 32 byte değil.");
            return new NoiseAnahtarCifti(ozel, acikB64Url);
        }

        // Plaintext export must be allowed, or the raw private key could not be exported for
        // storage.
        var anahtar = Key.Create(Algoritma, new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport
        });
        try
        {
            byte[] ham = anahtar.Export(KeyBlobFormat.RawPrivateKey);
            byte[] acik = anahtar.PublicKey.Export(KeyBlobFormat.RawPublicKey);

            string ozelKaydet = Convert.ToBase64String(ham);
            string acikKaydet = Base64Url(acik);

            _depo.Yaz(OzelAd, ozelKaydet);
            _depo.Yaz(AcikAd, acikKaydet);
            return new NoiseAnahtarCifti(ham, acikKaydet);
        }
        finally
        {
            // The NSec key object is disposed after export; the returned pair holds only the
            // exported byte arrays.
            anahtar.Dispose();
        }
    }

    /// <summary>Dükkan açık Noise x25519 anahtarı (Base64URL-UNPADDED);
    /// çift yoksa üretilir, özel anahtar bellekte sıfırlanır.</summary>
    public string AcikAnahtarBase64Url()
    {
        string? açık = _depo.Oku(AcikAd);
        if (!string.IsNullOrEmpty(açık))
            return açık;

        NoiseAnahtarCifti cift = StatikAnahtariSagla();
        // The caller needs only the public half, so the private bytes are wiped before returning.
        System.Security.Cryptography.CryptographicOperations
            .ZeroMemory(cift.Ozel);
        return cift.AcikB64Url;
    }

    /// <summary>
    /// URL-safe Base64 without padding: a 32-byte key gives 44 characters, drops its single '=' and
    /// becomes 43.
    /// </summary>
    private static string Base64Url(byte[] b)
        => Convert.ToBase64String(b)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
