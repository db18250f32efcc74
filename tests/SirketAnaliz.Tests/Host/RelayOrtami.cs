/*
 * Builds a full environment for relay tests. It starts the local relay server with this instance's
 * RSA public key, sets three environment variables, builds and starts the program's host, and
 * writes a signed relay token into the secret store. Kur must run first; the other members post to
 * or read from the relay's /stub endpoints or call the host's AktariciIstemciGuvenli. The phone
 * side is played with Noise: XX for pairing, IK for later sessions, and the resulting Transport
 * for encrypted requests. DisposeAsync stops the host and the relay, clears the variables and
 * SQLite pools, and deletes the folder.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NSec.Cryptography;
using Noise;
using SirketAnaliz.Host.Eslesme;
using SirketAnaliz.Host.Noise;
using SirketAnaliz.Host.Uygulama;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Host;

/// <summary>
/// Bir testin aktarıcı ortamı, lisans denetiminin arkasında: testin kendi RSA çiftiyle başlatılmış
/// yer tutucu aktarıcı (stubs/Aktarici), geçici uygulama klasörü, başlangıcın kurduğu servis
/// (Program.Hizmetler) ve bu çiftle imzalanıp gizli depoya LisansYonetici'nin adıyla yazılmış relay
/// jetonu. Telefon tarafı stubs/Noise ile Noise başlatıcısıdır.
/// </summary>
public sealed class RelayOrtami : IAsyncDisposable
{
    /// <summary>
    /// Sent with every request and signed into the token, so the two always agree.
    /// </summary>
    public const long LisansId = 42;
    /// <summary>
    /// XX pairs a phone that does not yet know the shop's static key; IK is used afterwards, once
    /// the phone holds that key.
    /// </summary>
    private static readonly Protocol Xx = Protocol.Parse("Noise_XX_25519_ChaChaPoly_SHA256");
    private static readonly Protocol Ik = Protocol.Parse("Noise_IK_25519_ChaChaPoly_SHA256");

    private readonly string _klasor = Directory.CreateTempSubdirectory("sa-relay-").FullName;
    /// <summary>
    /// A new 2048-bit key for each instance; its public key goes to the relay as PEM unless
    /// gomuluAnahtar is set.
    /// </summary>
    private readonly RSA _rsa = RSA.Create(2048);
    private string? _pem;
    private IHost _servis = null!;
    public WebApplication Aktarici { get; private set; } = null!;
    public HttpClient Http { get; } = new();

    public IServiceProvider Hizmetler => _servis.Services;
    public AktariciIstemciGuvenli Istemci => Hizmetler.GetRequiredService<AktariciIstemciGuvenli>();

    /// <summary>Aktarıcıyı ve servisi başlatır. <paramref name="jeton"/> false: depoya jeton yazılmaz;
    /// <paramref name="gomuluAnahtar"/>: aktarıcı programa gömülü anahtarla doğrular.</summary>
    public static async Task<RelayOrtami> Kur(bool jeton = true, bool gomuluAnahtar = false, string? adres = null)
    {
        var o = new RelayOrtami();
        // With gomuluAnahtar the relay receives a null PEM.
        o._pem = gomuluAnahtar ? null : o._rsa.ExportSubjectPublicKeyInfoPem();
        (o.Aktarici, var url) = await global::Aktarici.Sunucu.BaslatAsync(o._pem);
        o.Http.BaseAddress = new Uri(url);
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", o._klasor);
        // adres lets a caller point the program at a different relay address while the relay
        // itself still runs at url.
        Environment.SetEnvironmentVariable("AKTARICI_URL", adres ?? url);
        Environment.SetEnvironmentVariable("SIRKETANALIZ_API", url);
        var kurucu = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        SirketAnaliz.Host.Program.Hizmetler(kurucu.Services);
        o._servis = kurucu.Build();
        // Written after Build because signing reads public keys from the host's services, and
        // before StartAsync so the token is in the store when the host starts.
        if (jeton) o.Hizmetler.GetRequiredService<IGizliDepo>().Yaz("lisans_relay_jeton", o.JetonImzala());
        await o._servis.StartAsync();
        return o;
    }

    /// <summary>Aktarıcıyı durdurup aynı adreste, boş durumla yeniden açar (bağlantı kopar).</summary>
    public async Task AktariciyiYenidenBaslat()
    {
        await Aktarici.DisposeAsync();
        // Reuses the old base address without its trailing slash and the same PEM. The relay comes
        // back with empty state, so the shop has to register again; KayitBekle with the old
        // connection id detects that.
        Aktarici = global::Aktarici.Sunucu.Kur(Http.BaseAddress!.ToString().TrimEnd('/'), _pem);
        await Aktarici.StartAsync();
    }

    /// <summary>Aktarici profilinde (aud sa-relay), makinenin PoP ve Noise açık anahtarlarını taşıyan jeton.</summary>
    private string JetonImzala()
    {
        // The token is valid for one hour; iat and nbf are both now.
        var simdi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string B(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
        // JWT shape: base64url header and payload joined by a dot, then an RS256 signature over
        // that ASCII text.
        var govde = B(new { alg = "RS256", kid = "sa-rsa-2026-05", typ = "JWT" }) + "." + B(new
        {
            iss = "sirket-analiz-license", aud = JetonProfili.Aktarici.Audience, typ = JetonProfili.Aktarici.TokenType,
            sub = "TEST-ANAHTAR", license_id = LisansId, machine_id = "test-makine", customer = "Test", plan = "pro",
            status = "active", subscription_valid_until = "2099-12-31", max_mobile_devices = 3, grace_days = 7,
            iat = simdi, nbf = simdi, exp = simdi + 3600, jti = Guid.NewGuid().ToString("N"),
            pop_pub_key_b64 = Hizmetler.GetRequiredService<MakineAnahtarciligi>().AcikAnahtarBase64(),
            noise_pub_key_b64 = Hizmetler.GetRequiredService<DukkanAnahtarcisi>().AcikAnahtarBase64Url(),
        });
        // PKCS#1 v1.5 padding with SHA-256, as the RS256 header states.
        var imza = _rsa.SignData(Encoding.ASCII.GetBytes(govde), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return govde + "." + Base64Url.EncodeToString(imza);
    }

    /// <summary>
    /// Concatenates every file under the gunluk folder in the order GetFiles returns them.
    /// </summary>
    public string Gunluk() => string.Concat(Directory.GetFiles(Path.Combine(_klasor, "gunluk")).Select(File.ReadAllText));

    public async Task<JsonElement> Post(string yol, object govde)
    {
        using var cevap = await Http.PostAsJsonAsync(yol, govde);
        // The body is parsed whatever the status code, so error replies can be read too.
        return JsonDocument.Parse(await cevap.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task<JsonElement> Get(string yol) => JsonDocument.Parse(await Http.GetStringAsync(yol)).RootElement;

    /// <summary>Telefonun isteği (IstekGeldi); dükkanın Cevap'ı döner.</summary>
    public Task<JsonElement> Istek(object yuk, long? cihazId = null) =>
        Post("/stub/istek", new Dictionary<string, object?> { ["lisans_id"] = LisansId, ["cihaz_id"] = cihazId, ["yuk"] = yuk });

    /// <summary>Dükkan PoP'u geçip kaydolana dek bekler; kaydın bağlantı id'si.</summary>
    public async Task<string?> KayitBekle(string? eskiBaglanti = null)
    {
        string? baglanti = null;
        // Polls the relay's shop list until a connection id differs from eskiBaglanti; with
        // eskiBaglanti null the first one is accepted. Returns null if none shows up within 10
        // seconds.
        await Bekle(async () => (baglanti = (await Get("/stub/dukkanlar")).EnumerateArray()
            .Select(d => d.GetProperty("baglanti_id").GetString()).FirstOrDefault(b => b != eskiBaglanti)) is not null);
        return baglanti;
    }

    public static async Task<bool> Bekle(Func<Task<bool>> kosul, double sn = 10)
    {
        // Checks every 50 ms until the condition holds or the deadline passes. It returns false on
        // timeout instead of throwing, so callers wrap it in Assert.True.
        var son = DateTime.UtcNow.AddSeconds(sn);
        while (DateTime.UtcNow < son)
        {
            if (await kosul()) return true;
            await Task.Delay(50);
        }
        return false;
    }

    public static Task<bool> Bekle(Func<bool> kosul, double sn = 10) => Bekle(() => Task.FromResult(kosul()), sn);

    public static (byte[] Ozel, byte[] Acik) X25519Cifti()
    {
        // Plaintext export is allowed because the Noise handshake is created from raw private key
        // bytes.
        using var k = Key.Create(KeyAgreementAlgorithm.X25519,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        return (k.Export(KeyBlobFormat.RawPrivateKey), k.PublicKey.Export(KeyBlobFormat.RawPublicKey));
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the raw public key, the form used to look up allowlist entries.
    /// </summary>
    public static string Fp(byte[] acik) => Convert.ToHexString(SHA256.HashData(acik)).ToLowerInvariant();

    private static string Yaz(HandshakeState el, out byte[]? hash, out Transport? tr)
    {
        // Only the first n of the 1024 bytes are encoded. hash and tr are filled only when this
        // message completes the handshake.
        var b = new byte[1024];
        (int n, hash, tr) = el.WriteMessage(default, b);
        return Base64Url.EncodeToString(b.AsSpan(0, n));
    }

    public PairOturumOzet Durum() => Istemci.PairDurum();

    public Task<PairBaslatYanit> PairBaslat() =>
        Istemci.PairBaslat(new EslesmePrologueOnHazirlik(LisansId, "test-makine", "dukkan-1", "Test Dükkanı", "kurulum-1"));

    /// <summary>QR'daki değerlerle telefonun kurduğu prologue.</summary>
    public static byte[] Prologue(PairBaslatOzet o) =>
        new EslesmePrologue(o.LicenseId, o.LicenseMachineId, o.ShopId, "Test Dükkanı", "kurulum-1", o.KodKisa, o.BlokZamani).Baytlar();

    /// <summary>Telefon m1'i gönderir ve dükkanın m2'sini okur; telefonun el sıkışma durumu döner.</summary>
    public async Task<HandshakeState> M1M2(PairBaslatOzet o, byte[] telefonOzel)
    {
        // The phone is the initiator, with the prologue bound to the QR values.
        var tel = Xx.Create(true, Prologue(o), telefonOzel);
        var m2 = (await Post("/stub/eslesme/m1", new { oturum_id = o.OturumId, m1_b64 = Yaz(tel, out _, out _) }))
            .GetProperty("m2_b64").GetString()!;
        tel.ReadMessage(Base64Url.DecodeFromChars(m2), new byte[1024]);
        return tel;
    }

    /// <summary>Telefonu baştan sona eşleştirir (PairDurum aşamaları yol boyunca denetlenir).</summary>
    public async Task<(long CihazId, byte[] Ozel, byte[] Acik)> Eslestir()
    {
        var o = (await PairBaslat()).Ozet!;
        Assert.Equal(PairAsama.QrAcik, Durum().Asama);
        var (ozel, acik) = X25519Cifti();
        using var tel = await M1M2(o, ozel);
        Assert.Equal(PairAsama.M2Gonderildi, Durum().Asama);
        // The static key learned from m2 must equal the shop key shown in the QR.
        Assert.Equal(Base64Url.DecodeFromChars(o.PubDukkanB64), tel.RemoteStaticPublicKey.ToArray());
        var m3 = Yaz(tel, out var h, out var tr);
        // The transport from pairing is discarded; later sessions open a new one through IK.
        tr!.Dispose();
        // m3 goes with the handshake hash in lowercase hex.
        await Post("/stub/eslesme/m3", new { oturum_id = o.OturumId, m3_b64 = m3, h_hex = Convert.ToHexString(h!).ToLowerInvariant() });
        Assert.True(await Bekle(() => Durum().Asama == PairAsama.OnayBekliyor));
        // The shop confirms locally first, then the relay is told to confirm, and pairing must
        // reach Tamamlandi.
        var onay = await Istemci.PairOnayla(o.OturumId, "Telefonum", "android");
        Assert.True(onay.Ok, onay.Kod);
        await Post("/stub/eslesme/onayla", new { oturum_id = o.OturumId });
        Assert.True(await Bekle(() => Durum().Asama == PairAsama.Tamamlandi));
        return (onay.CihazId!.Value, ozel, acik);
    }

    /// <summary>IK el sıkışması; dükkan m2 verdiyse telefonun transport'u, vermediyse cevabı.</summary>
    public async Task<(JsonElement Cevap, Transport? Tr)> ElSikis(long cihazId, byte[] telefonOzel)
    {
        var dukkan = Base64Url.DecodeFromChars(Hizmetler.GetRequiredService<DukkanAnahtarcisi>().AcikAnahtarBase64Url());
        // IK: the phone already knows the shop's static key and uses an empty prologue.
        using var tel = Ik.Create(true, default, telefonOzel, dukkan);
        var cevap = await Istek(new { komut = "el-sikisma", m1 = Yaz(tel, out _, out _) }, cihazId);
        // No m2 means the shop refused, for example with cihaz-yetkisiz; the plain reply is
        // returned with no transport.
        if (!cevap.TryGetProperty("m2", out var m2)) return (cevap, null);
        var (_, _, tr) = tel.ReadMessage(Base64Url.DecodeFromChars(m2.GetString()!), new byte[1024]);
        return (cevap, tr);
    }

    /// <summary>Şifreli istek: şifreli metin (bozmak için değiştirilebilir) gider; dükkan 'veri' döndüyse çözülmüş iç yanıt.</summary>
    public async Task<JsonElement> Sifreli(long cihazId, Transport tr, object icYuk, Action<byte[]>? boz = null)
    {
        var duz = JsonSerializer.SerializeToUtf8Bytes(icYuk);
        // ChaChaPoly adds a 16-byte authentication tag to the plaintext.
        var sifreli = new byte[duz.Length + 16];
        tr.WriteMessage(duz, sifreli);
        // boz can alter the ciphertext after encryption, so the shop's tag check fails.
        boz?.Invoke(sifreli);
        var cevap = await Istek(new { komut = "sifreli", veri = Base64Url.EncodeToString(sifreli) }, cihazId);
        // A reply without 'veri' is returned as it is, for plain error replies.
        if (!cevap.TryGetProperty("veri", out var v)) return cevap;
        var c = Base64Url.DecodeFromChars(v.GetString()!);
        var cozulen = new byte[c.Length];
        // The plaintext is no longer than the ciphertext, so a buffer of that size is enough; only
        // the first n bytes are parsed.
        var n = tr.ReadMessage(c, cozulen);
        return JsonDocument.Parse(cozulen.AsMemory(0, n)).RootElement;
    }

    public async ValueTask DisposeAsync()
    {
        // The host stops before the relay is disposed.
        await _servis.StopAsync();
        await ((IAsyncDisposable)_servis).DisposeAsync();
        await Aktarici.DisposeAsync();
        foreach (var ad in new[] { "SIRKETANALIZ_APPDATA", "AKTARICI_URL", "SIRKETANALIZ_API" })
            Environment.SetEnvironmentVariable(ad, null);
        // Releases pooled SQLite connections so the folder can be deleted; an IOException during
        // the delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
        Http.Dispose();
        _rsa.Dispose();
    }
}
