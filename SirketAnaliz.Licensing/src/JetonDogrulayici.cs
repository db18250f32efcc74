using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SirketAnaliz.Licensing;

/// <summary>
/// Imzali (RS256) lisans jetonunu dogrular: imza, alg, kid, iss, aud, typ, nbf/exp ve status.
/// Audience ve jeton tipi verilen profilden gelir; masaustu akisinda ayrica lisans anahtari
/// ve makine baglamasi denetlenir.
/// </summary>
public sealed class JetonDogrulayici
{
    // Kimlik sabitleri: beklenen issuer, anahtar kimligi (kid) ve algoritma.
    // Audience ve jeton tipi JetonProfili'nden gelir.
    private const string Issuer = "sirket-analiz-license";
    private const string KeyId = "sa-rsa-2026-05";
    private const string Algoritma = "RS256";
    // Saat kaymasi toleransi (5 dk): nbf ve exp karsilastirmalarinda uygulanir.
    private static readonly TimeSpan SaatKayması = TimeSpan.FromMinutes(5);

    private readonly RSA açıkAnahtar;
    private readonly JetonProfili profil;

    /// <param name="açıkAnahtarPem">PEM metni; null = derlemeye gomulu acik anahtar.</param>
    /// <param name="profil">Dogrulanacak jetonun profili; null = masaustu.</param>
    public JetonDogrulayici(string? açıkAnahtarPem = null, JetonProfili? profil = null)
    {
        açıkAnahtar = RSA.Create();
        açıkAnahtar.ImportFromPem(açıkAnahtarPem ?? GömülüPem());
        this.profil = profil ?? JetonProfili.Masaustu;
    }

    /// <summary>Derlemeye gomulu acik anahtar PEM metnini okur.</summary>
    public static string GömülüPem()
    {
        // The embedded public key is looked up by resource name suffix; First throws if the
        // resource is missing.
        var asm = Assembly.GetExecutingAssembly();
        string adi = asm.GetManifestResourceNames()
            .First(n => n.EndsWith("sirket-analiz-public-key.pem", StringComparison.Ordinal));
        using var akis = asm.GetManifestResourceStream(adi)!;
        using var okuyucu = new StreamReader(akis);
        return okuyucu.ReadToEnd();
    }

    /// <summary>Ortak kontrollere ek olarak jetonun beklenen lisans anahtarina ve bu makineye
    ///  ait oldugunu dogrular; bozuksa JetonGeçersizException.</summary>
    public JetonClaim Doğrula(string token, string beklenenLisansAnahtarı, string buMakine, DateTimeOffset şuAn)
    {
        // Desktop validation adds two bindings on top of the shared checks: the subject must equal
        // the license key and the machine id this machine, both compared exactly and
        // case-sensitively.
        return DoğrulaOrtak(token, şuAn, claim =>
        {
            if (!string.Equals(claim.Sub, beklenenLisansAnahtarı, StringComparison.Ordinal))
            {
                throw new JetonGeçersizException("Jeton bu lisans anahtarına ait değil.");
            }

            if (!string.Equals(claim.MachineId, buMakine, StringComparison.Ordinal))
            {
                throw new JetonGeçersizException("Jeton bu makineye ait değil.");
            }
        });
    }

    /// <summary>Yalniz ortak kontrolleri yapar (imza + alg + kid + iss + aud + typ + nbf/exp + status);
    ///  lisans anahtari ve makine baglamasi denetlenmez.</summary>
    public JetonClaim DoğrulaAktarici(string token, DateTimeOffset şuAn)
        => DoğrulaOrtak(token, şuAn, _ => { });

    /// <summary>Ortak imza/alg/kid/iss/aud/tip/nbf/exp/status doğrulamasını yapar; başarıda claim'i
    ///  çağıranın ek kontrolünden geçirip döner.</summary>
    private JetonClaim DoğrulaOrtak(string token, DateTimeOffset şuAn, Action<JetonClaim> ekKontrol)
    {
        try
        {
            var parçalar = token.Split('.');
            if (parçalar.Length != 3)
            {
                throw new JetonGeçersizException("Jeton biçimi geçersiz.");
            }

            // The signature covers the exact header and payload text as received, dot-joined,
            // before any decoding.
            var imzalıVeri = Encoding.ASCII.GetBytes(parçalar[0] + "." + parçalar[1]);
            var imza = Base64UrlÇöz(parçalar[2]);
            // The signature is checked before any JSON is parsed, so an unsigned payload is never
            // read.
            if (!açıkAnahtar.VerifyData(imzalıVeri, imza, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new JetonGeçersizException("Jeton imzası doğrulanamadı.");
            }

            using var başlık = JsonDocument.Parse(Base64UrlÇöz(parçalar[0]));
            // Even after a valid signature, alg and kid must match exactly, binding the token to
            // this one RSA key and algorithm.
            if (!string.Equals(Metin(başlık.RootElement, "alg"), Algoritma, StringComparison.Ordinal))
            {
                throw new JetonGeçersizException("Jeton algoritması beklenenden farklı.");
            }

            if (!string.Equals(Metin(başlık.RootElement, "kid"), KeyId, StringComparison.Ordinal))
            {
                throw new JetonGeçersizException("Jeton anahtar kimliği beklenenden farklı.");
            }

            using var içerik = JsonDocument.Parse(Base64UrlÇöz(parçalar[1]));
            var kök = içerik.RootElement;

            var iss = Metin(kök, "iss");
            if (iss != Issuer)
            {
                throw new JetonGeçersizException("Jeton kaynağı (iss) beklenenden farklı.");
            }

            var aud = Metin(kök, "aud");
            if (aud != profil.Audience)
            {
                throw new JetonGeçersizException("Jeton hedefi (aud) beklenenden farklı.");
            }

            var tip = Metin(kök, "typ");
            if (tip != profil.TokenType)
            {
                throw new JetonGeçersizException("Jeton tipi beklenenden farklı.");
            }

            // nbf: tolerans eklendiginde hala gelecekteyse henuz gecerli degil.
            // exp: tolerans cikarildiginda gecmisteyse suresi dolmus.
            var nbf = DateTimeOffset.FromUnixTimeSeconds(Tam(kök, "nbf"));
            var exp = DateTimeOffset.FromUnixTimeSeconds(Tam(kök, "exp"));
            var iat = DateTimeOffset.FromUnixTimeSeconds(Tam(kök, "iat"));
            // With the 5-minute tolerance, a token whose nbf is 12:04 is already accepted at
            // 12:00, and one that expired at 12:00 is still accepted until 12:05.
            if (şuAn + SaatKayması < nbf)
            {
                throw new JetonGeçersizException("Jeton henüz geçerli değil.");
            }

            if (şuAn - SaatKayması > exp)
            {
                throw new JetonGeçersizException("Jeton süresi doldu.");
            }

            var status = Metin(kök, "status");
            // Any status other than exactly "active" is rejected, regardless of dates.
            if (!string.Equals(status, "active", StringComparison.Ordinal))
            {
                throw new JetonGeçersizException("Jeton aktif lisans durumu taşımıyor.");
            }

            // Every listed claim is required; a missing or malformed field throws before the extra
            // check runs.
            var claim = new JetonClaim(
                Iss: iss,
                Aud: aud,
                Typ: tip,
                Sub: Metin(kök, "sub"),
                LicenseId: Tam(kök, "license_id"),
                MachineId: Metin(kök, "machine_id"),
                Customer: Metin(kök, "customer"),
                Plan: Metin(kök, "plan"),
                Status: status,
                SubscriptionValidUntil: DateOnly.ParseExact(Metin(kök, "subscription_valid_until"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                MaxMobileDevices: checked((int)Tam(kök, "max_mobile_devices")),
                GraceDays: checked((int)Tam(kök, "grace_days")),
                IssuedAt: iat,
                NotBefore: nbf,
                Expires: exp,
                Jti: Metin(kök, "jti"));

            // The extra binding check runs only after every shared check has passed.
            ekKontrol(claim);
            return claim;
        }
        catch (JetonGeçersizException)
        {
            throw;
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw new JetonGeçersizException("Jeton okunamadı ya da bozuk.");
        }
    }

    // Eksik, metin olmayan, boş ya da yalnız boşluktan oluşan alan jetonu geçersiz kılar;
    // hata mesajı alan adını içerir.
    private static string Metin(JsonElement kök, string ad)
    {
        if (!kök.TryGetProperty(ad, out var el) || el.ValueKind != JsonValueKind.String)
        {
            throw new JetonGeçersizException("Jeton alanı eksik ya da geçersiz: " + ad + ".");
        }

        var s = el.GetString();
        if (string.IsNullOrWhiteSpace(s))
        {
            throw new JetonGeçersizException("Jeton alanı boş: " + ad + ".");
        }
        return s;
    }

    private static long Tam(JsonElement kök, string ad)
    {
        if (!kök.TryGetProperty(ad, out var el) || el.ValueKind != JsonValueKind.Number)
        {
            throw new JetonGeçersizException("Jeton alanı eksik ya da geçersiz: " + ad + ".");
        }
        // GetInt64 throws FormatException for fractional or out-of-range numbers, which the caller
        // maps to a damaged token.
        return el.GetInt64();
    }

    private static byte[] Base64UrlÇöz(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding stripped by base64url: a length of 6 needs 2 '=' and a length of 8
        // needs none.
        var eksik = (4 - b64.Length % 4) % 4;
        return Convert.FromBase64String(b64.PadRight(b64.Length + eksik, '='));
    }
}
