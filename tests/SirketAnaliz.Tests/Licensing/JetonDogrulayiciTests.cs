/*
 * Checks JetonDogrulayici's rules against tokens signed by the test's own key. Each rule case
 * builds the default claims, breaks exactly one thing, and expects JetonGeçersizException with a
 * fragment of its message. The rules covered are signature, header algorithm and key id, issuer,
 * audience, type, status, required claims, date format, nbf/exp clock skew, and binding to licence
 * key and machine. The relay profile and the parameterless constructor are checked separately.
 */
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Licensing;

/// <summary>JetonDogrulayici'nın kuralları; jetonları testin kendi anahtarı imzalar.</summary>
public class JetonDogrulayiciTests
{
    /// <summary>
    /// A fixed instant, so expiry and skew checks never depend on the wall clock. The claims are
    /// built relative to it.
    /// </summary>
    private static readonly DateTimeOffset Şimdi = new(2026, 6, 17, 12, 0, 0, TimeSpan.Zero);
    private readonly TestAnahtari _anahtar = TestAnahtari.Ortak;

    [Fact]
    public void Gecerli_masaustu_jetonu_claimlerini_doner()
    {
        var claim = new JetonDogrulayici(_anahtar.Pem).Doğrula(
            _anahtar.İmzala(TestAnahtari.Claimler(Şimdi)), "ABC-123", "v2-test", Şimdi);
        Assert.Equal(("ABC-123", "v2-test", "pro", 7L), (claim.Sub, claim.MachineId, claim.Plan, claim.LicenseId));
        // The subscription end claim is parsed into a DateOnly.
        Assert.Equal(new DateOnly(2026, 7, 17), claim.SubscriptionValidUntil);
    }

    [Theory]
    [InlineData("baska_anahtar", "imzası doğrulanamadı")]
    [InlineData("govde_degisti", "imzası doğrulanamadı")]
    [InlineData("alg", "algoritması")]
    [InlineData("kid", "anahtar kimliği")]
    [InlineData("iss", "(iss)")]
    [InlineData("aud", "(aud)")]
    [InlineData("typ", "tipi")]
    [InlineData("status", "aktif lisans durumu")]
    [InlineData("eksik_jti", "eksik ya da geçersiz: jti")]
    [InlineData("bos_customer", "boş: customer")]
    [InlineData("iki_parca", "biçimi geçersiz")]
    [InlineData("tarih_bicimi", "okunamadı ya da bozuk")]
    public void Imza_baslik_ve_claim_kurallari_bozuk_jetonu_reddeder(string bozukluk, string mesaj)
    {
        var c = TestAnahtari.Claimler(Şimdi);
        // These are header values the verifier accepts. Only the alg and kid cases change them.
        string alg = "RS256", kid = "sa-rsa-2026-05";
        switch (bozukluk)
        {
            case "alg": alg = "RS512"; break;
            case "kid": kid = "sa-rsa-eski"; break;
            case "iss": c["iss"] = "baska-sunucu"; break;
            // The relay audience and type are valid values, but they belong to the other profile,
            // so the desktop verifier rejects them.
            case "aud": c["aud"] = JetonProfili.Aktarici.Audience; break;
            case "typ": c["typ"] = JetonProfili.Aktarici.TokenType; break;
            case "status": c["status"] = "suspended"; break;
            case "eksik_jti": c.Remove("jti"); break;
            case "bos_customer": c["customer"] = " "; break;
            case "tarih_bicimi": c["subscription_valid_until"] = "17.07.2026"; break;
        }
        // The baska_anahtar case signs with a different TestAnahtari instance, so the signature
        // fails against the shared key's PEM.
        var jeton = (bozukluk == "baska_anahtar" ? new TestAnahtari() : _anahtar).İmzala(c, alg, kid);
        if (bozukluk == "govde_degisti")
        {
            // The original header and signature are kept, but the payload is swapped for one whose
            // plan claim changed, so the signature no longer matches the body.
            var p = jeton.Split('.');
            c["plan"] = "kurumsal";
            jeton = $"{p[0]}.{_anahtar.İmzala(c).Split('.')[1]}.{p[2]}";
        }
        // Dropping the signature segment leaves only two dot-separated parts.
        if (bozukluk == "iki_parca") jeton = string.Join('.', jeton.Split('.')[..2]);

        var e = Assert.Throws<JetonGeçersizException>(() =>
            new JetonDogrulayici(_anahtar.Pem).Doğrula(jeton, "ABC-123", "v2-test", Şimdi));
        Assert.Contains(mesaj, e.Message);
    }

    [Theory]
    [InlineData("nbf", 4, null)]
    [InlineData("nbf", 6, "henüz geçerli değil")]
    [InlineData("exp", -4, null)]
    [InlineData("exp", -6, "süresi doldu")]
    public void Nbf_ve_exp_bes_dakika_saat_kaymasiyla_denetlenir(string alan, int dakika, string? mesaj)
    {
        var c = TestAnahtari.Claimler(Şimdi);
        // An nbf 4 minutes ahead or an exp 4 minutes past falls within the five-minute skew and
        // passes. At 6 minutes the token is rejected.
        c[alan] = Şimdi.AddMinutes(dakika).ToUnixTimeSeconds();
        var doğrula = () => new JetonDogrulayici(_anahtar.Pem).Doğrula(_anahtar.İmzala(c), "ABC-123", "v2-test", Şimdi);
        if (mesaj is null) doğrula();
        else Assert.Contains(mesaj, Assert.Throws<JetonGeçersizException>(doğrula).Message);
    }

    [Theory]
    [InlineData("abc-123", "v2-test", "lisans anahtarına ait değil")]
    [InlineData("ABC-123", "V2-TEST", "makineye ait değil")]
    public void Masaustu_jetonu_lisans_anahtarina_ve_makineye_birebir_baglidir(string anahtar, string makine, string mesaj)
    {
        // Key and machine must match exactly, case included. A lowercase key or an uppercase
        // machine is rejected.
        var e = Assert.Throws<JetonGeçersizException>(() => new JetonDogrulayici(_anahtar.Pem)
            .Doğrula(_anahtar.İmzala(TestAnahtari.Claimler(Şimdi)), anahtar, makine, Şimdi));
        Assert.Contains(mesaj, e.Message);
    }

    [Fact]
    public void Aktarici_profili_relay_jetonunu_baglamasiz_kabul_eder_masaustu_jetonunu_reddeder()
    {
        // In the relay profile, DoğrulaAktarici takes no key or machine, so a relay token issued
        // for another machine is accepted.
        var aktarıcı = new JetonDogrulayici(_anahtar.Pem, JetonProfili.Aktarici);
        var relay = _anahtar.İmzala(TestAnahtari.Claimler(Şimdi, makine: "baska-makine", profil: JetonProfili.Aktarici));
        Assert.Equal("sa-relay", aktarıcı.DoğrulaAktarici(relay, Şimdi).Aud);

        var masaüstü = _anahtar.İmzala(TestAnahtari.Claimler(Şimdi));
        Assert.Contains("(aud)", Assert.Throws<JetonGeçersizException>(() => aktarıcı.DoğrulaAktarici(masaüstü, Şimdi)).Message);
        // The default desktop profile refuses relay tokens.
        Assert.Throws<JetonGeçersizException>(() => new JetonDogrulayici(_anahtar.Pem).DoğrulaAktarici(relay, Şimdi));
    }

    [Fact]
    public void Gomulu_anahtar_testin_imzaladigi_jetonu_kabul_etmez()
    {
        // The parameterless constructor checks against its own key rather than the test key, so
        // the signature check fails.
        Assert.Contains("imzası", Assert.Throws<JetonGeçersizException>(() => new JetonDogrulayici().Doğrula(
            _anahtar.İmzala(TestAnahtari.Claimler(Şimdi)), "ABC-123", "v2-test", Şimdi)).Message);
    }
}
