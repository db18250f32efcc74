/*
 * Builds a LisansYonetici wired to test parts. These are a secret store in a temporary folder, the
 * shared test signing key, a settable clock, and a LisansApiIstemci aimed at a local server. The
 * server answers every request with the current Cevap, so a test sets Cevap before each call,
 * using Başarılı or Ret to build it. Kur is the only way to build one, because the server must be
 * running before the manager that targets its address is created. DisposeAsync stops the server
 * and deletes the folder.
 */
using System.Text.Json;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Licensing;

/// <summary>
/// LisansYonetici, kendi parçalarıyla: geçici klasörde programın gizli deposu, testin anahtarı ve
/// saati, testin yerel sunucusuna giden LisansApiIstemci. Sunucunun cevabı <see cref="Cevap"/>.
/// </summary>
public sealed class LisansDuzenegi : IAsyncDisposable
{
    public static readonly DateTimeOffset Başlangıç = new(2026, 6, 17, 12, 0, 0, TimeSpan.Zero);
    private readonly string _klasör = Directory.CreateTempSubdirectory("sa-lisans-").FullName;
    public TestAnahtari Anahtar { get; } = TestAnahtari.Ortak;
    public SabitSaat Saat { get; } = new(Başlangıç);
    public IGizliDepo Depo { get; }
    public YerelSunucu Sunucu { get; private set; } = null!;
    public LisansYonetici Yonetici { get; private set; } = null!;
    public (int Kod, string Gövde) Cevap { get; set; }

    private LisansDuzenegi() => Depo = GizliDepoFabrika.Oluştur(_klasör);

    public static async Task<LisansDuzenegi> Kur()
    {
        var d = new LisansDuzenegi();
        // The handler reads d.Cevap when each request arrives, so changing Cevap affects later
        // requests.
        d.Sunucu = await YerelSunucu.Başlat(_ => d.Cevap);
        // Fixed callbacks supply the machine id v2-test, a second id, and the two key values that
        // activation sends as pop_pub_key_b64 and noise_pub_key_b64.
        d.Yonetici = new LisansYonetici(d.Depo, new LisansApiIstemci(new HttpClient(), d.Sunucu.Adres),
            new JetonDogrulayici(d.Anahtar.Pem), () => "v2-test", () => "eski-test", d.Saat,
            () => "pop-acik", () => "noise-acik");
        return d;
    }

    /// <summary>Başarılı aktivasyon cevabı: testin imzaladığı masaüstü jetonu, relay jetonu ve güncelleme bilgisi.</summary>
    public (int, string) Başarılı(string plan = "pro") => (200, JsonSerializer.Serialize(new
    {
        ok = true,
        server_time = Saat.Şimdi.ToString("O"),
        token_desktop = Anahtar.İmzala(TestAnahtari.Claimler(Saat.Şimdi, plan: plan)),
        token_relay = "relay-jetonu",
        update = new
        {
            channel = "beta",
            checked_at = Saat.Şimdi.ToString("O"),
            desktop = new
            {
                latest = "1.2.0", feed_base_url = Sunucu.Adres + "/feed", min_allowed = "1.0.0",
                recommended_below = "1.1.0", mandatory_after = "", sha256 = "ab12",
            },
        },
    }));

    /// <summary>
    /// Builds a refusal body with ok set to false, an error code and a message, paired with the
    /// given HTTP status.
    /// </summary>
    public static (int, string) Ret(int kod, string hata, string mesaj = "Reddedildi.")
        => (kod, JsonSerializer.Serialize(new { ok = false, error = hata, message = mesaj }));

    public async ValueTask DisposeAsync()
    {
        await Sunucu.DisposeAsync();
        // A recursive delete removes the secret store files written during the test.
        Directory.Delete(_klasör, true);
    }
}
