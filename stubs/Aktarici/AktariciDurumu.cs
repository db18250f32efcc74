// Yer tutucu: üreticinin lisans sunucusu ve aktarıcısının kalıcı kayıtları (gerçekte veritabanı);
// burada yalnız bellekte tutulur, süreç bitince silinir.
using System.Collections.Concurrent;
using System.Text.Json;
using SirketAnaliz.Licensing;

namespace Aktarici;

/// <summary>Yer tutucunun bütün durumu: kayıtlı dükkanlar, bekleyen cevaplar, eşleşme oturumları,
/// cihazlar, telemetri, tazelenen jetonlar. Testler <c>app.Services</c> üzerinden de okuyabilir.</summary>
public sealed class AktariciDurumu(string açıkAnahtarPem)
{
    private long _sonOturumId;
    private long _sonCihazId;

    /// <summary>Relay jetonunu, yer tutucunun başlatıldığı açık anahtarla doğrular.</summary>
    public JetonDogrulayici Doğrulayıcı { get; } = new(açıkAnahtarPem, JetonProfili.Aktarici);

    /// <summary>Lisans id → PoP'u geçmiş dükkan bağlantısı.</summary>
    public ConcurrentDictionary<long, DukkanKaydi> Dukkanlar { get; } = new();

    /// <summary>Makine id → activate/validate gövdesinde gelen açık anahtarlar (ret edilse de saklanır).</summary>
    public ConcurrentDictionary<string, (string? Pop, string? Noise)> AktivasyonAnahtarlari { get; } = new();

    /// <summary>msg_id → dükkanın Cevap'ını bekleyen telefon isteği.</summary>
    public ConcurrentDictionary<string, BekleyenCevap> BekleyenCevaplar { get; } = new();

    public ConcurrentDictionary<long, EslesmeOturumu> Oturumlar { get; } = new();
    public ConcurrentDictionary<long, CihazKaydi> Cihazlar { get; } = new();
    public ConcurrentQueue<CihazCikarKaydi> CikarilanCihazlar { get; } = new();
    public ConcurrentQueue<JetonKaydi> TazelenenJetonlar { get; } = new();
    public ConcurrentQueue<TelemetriKaydi> Telemetri { get; } = new();

    public long YeniOturumId() => Interlocked.Increment(ref _sonOturumId);
    public long YeniCihazId() => Interlocked.Increment(ref _sonCihazId);

    /// <summary>Son 100 telemetri olayını tutar.</summary>
    public void TelemetriEkle(TelemetriKaydi kayit)
    {
        Telemetri.Enqueue(kayit);
        while (Telemetri.Count > 100) Telemetri.TryDequeue(out _);
    }

    /// <summary>Dükkanın PoP (Ed25519) ve Noise (x25519) açık anahtarları: önce relay jetonundaki
    /// <c>pop_pub_key_b64</c> / <c>noise_pub_key_b64</c> claim'leri, yoksa bu makinenin
    /// activate/validate gövdesinde gönderdikleri.</summary>
    public (string? Pop, string? Noise) AnahtarlariBul(string jeton, string makineId)
    {
        string? pop = null, noise = null;
        try
        {
            using var icerik = JsonDocument.Parse(B64.Coz(jeton.Split('.')[1]));
            pop = Metin(icerik.RootElement, "pop_pub_key_b64");
            noise = Metin(icerik.RootElement, "noise_pub_key_b64");
        }
        catch (Exception e) when (e is FormatException or JsonException or IndexOutOfRangeException) { }
        if (AktivasyonAnahtarlari.TryGetValue(makineId, out var a))
        {
            pop ??= a.Pop;
            noise ??= a.Noise;
        }
        return (pop, noise);
    }

    /// <summary>Lisans id verilmişse o dükkan; verilmemişse tek kayıtlı dükkan (birden çoksa null).</summary>
    public DukkanKaydi? DukkanSec(long? lisansId) =>
        lisansId is long l ? Dukkanlar.GetValueOrDefault(l)
        : Dukkanlar.Count == 1 ? Dukkanlar.Values.FirstOrDefault() : null;

    public static string? Metin(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var o) && o.ValueKind == JsonValueKind.String
            ? o.GetString() : null;

    public static long? Uzun(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var o)
            && o.ValueKind == JsonValueKind.Number && o.TryGetInt64(out var n) ? n : null;
}

/// <summary>PoP'u geçmiş, istek alabilen dükkan bağlantısı.</summary>
public sealed record DukkanKaydi(long LisansId, string MakineId, string Musteri, int MaxMobileDevices,
    string BaglantiId, string? NoisePubB64, DateTimeOffset KayitZamani)
{
    public object Ozet() => new
    {
        lisans_id = LisansId, machine_id = MakineId, customer = Musteri,
        max_mobile_devices = MaxMobileDevices, baglanti_id = BaglantiId,
        noise_pub_key_b64 = NoisePubB64, kayit_zamani = KayitZamani,
    };
}

public sealed record BekleyenCevap(long LisansId, TaskCompletionSource<string> Kaynak);

public sealed record CihazKaydi(long CihazId, long LisansId, string PubTelefonB64Url, string TakmaAd,
    string Platform, DateTimeOffset Eklendi)
{
    public string Durum { get; set; } = "aktif";

    public object Ozet() => new
    {
        cihaz_id = CihazId, lisans_id = LisansId, pub_telefon_b64 = PubTelefonB64Url,
        takma_ad = TakmaAd, platform = Platform, durum = Durum, eklendi = Eklendi,
    };
}

public sealed record CihazCikarKaydi(long CihazId, long LisansId, DateTimeOffset Zaman);

public sealed record JetonKaydi(long? LisansId, string Jeton, bool Gecerli, string? Hata, DateTimeOffset Zaman);

public sealed record TelemetriKaydi(DateTimeOffset Zaman, string? Authorization, JsonElement? Govde);

/// <summary>Base64 yardımcıları: çözerken standart ve URL-güvenli biçim, dolgulu ya da dolgusuz kabul edilir.</summary>
public static class B64
{
    public static byte[] Coz(string s)
    {
        var t = s.Trim().Replace('-', '+').Replace('_', '/').TrimEnd('=');
        t += (t.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(t);
    }

    public static string UrlKodla(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
