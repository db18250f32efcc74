/*
 * Produces compact JWTs signed with the test's own RSA key pair, so licence tests can hand tokens
 * to a verifier built from this pair's public PEM. Claimler builds a claim set relative to a given
 * moment. İmzala serialises the header and the claims, signs them, and joins the three Base64Url
 * parts with dots.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Licensing;

/// <summary>
/// Testin kendi RSA çifti ve imzaladığı jetonlar. Programın gömülü anahtarı için jeton üretilmez:
/// açık yarı <see cref="JetonDogrulayici"/>'nın kurucusuna verilir.
/// </summary>
public sealed class TestAnahtari
{
    /// <summary>Testlerin ortak çifti (RSA üretimi yavaş).</summary>
    public static TestAnahtari Ortak { get; } = new();
    /// <summary>
    /// 2048-bit key created per instance; sharing Ortak keeps generation to once for most tests.
    /// </summary>
    private readonly RSA _rsa = RSA.Create(2048);
    /// <summary>
    /// Public half as SubjectPublicKeyInfo PEM, the text a verifier under test receives.
    /// </summary>
    public string Pem => _rsa.ExportSubjectPublicKeyInfoPem();

    /// <summary>Geçerli bir jetonun claim'leri: şu andan bir gün geçerli, abonelik 30 gün.</summary>
    public static Dictionary<string, object> Claimler(DateTimeOffset şuAn, string anahtar = "ABC-123",
        string makine = "v2-test", string plan = "pro", JetonProfili? profil = null) => new()
    {
        ["iss"] = "sirket-analiz-license",
        ["aud"] = (profil ?? JetonProfili.Masaustu).Audience,
        ["typ"] = (profil ?? JetonProfili.Masaustu).TokenType,
        ["sub"] = anahtar,
        ["license_id"] = 7,
        ["machine_id"] = makine,
        ["customer"] = "Deneme Market",
        ["plan"] = plan,
        ["status"] = "active",
        ["subscription_valid_until"] = şuAn.AddDays(30).ToString("yyyy-MM-dd"),
        ["max_mobile_devices"] = 3,
        ["grace_days"] = 7,
        ["iat"] = şuAn.ToUnixTimeSeconds(),
        ["nbf"] = şuAn.AddMinutes(-1).ToUnixTimeSeconds(),
        ["exp"] = şuAn.AddDays(1).ToUnixTimeSeconds(),
        ["jti"] = "jti-1",
    };

    /// <summary>
    /// alg and kid only reach the header. The signature is always PKCS#1 v1.5 over SHA-256, so
    /// passing another alg yields a header that disagrees with the signature.
    /// </summary>
    public string İmzala(Dictionary<string, object> claimler, string alg = "RS256", string kid = "sa-rsa-2026-05")
    {
        var başlık = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg, kid, typ = "JWT" }));
        var içerik = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claimler));
        // Signed input is the ASCII bytes of header, dot and payload, as JWS compact form
        // requires.
        var imza = _rsa.SignData(Encoding.ASCII.GetBytes(başlık + "." + içerik), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return başlık + "." + içerik + "." + Base64Url.EncodeToString(imza);
    }
}
