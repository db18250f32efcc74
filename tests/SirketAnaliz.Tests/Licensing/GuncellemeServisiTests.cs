/*
 * Tests GuncellemeServisi together with the licence manager and update telemetry, using the local
 * server from LisansDuzenegi. Update info reaches LisansYonetici only through a successful
 * activation response. KontrolEt combines that info with the running version to produce a status.
 * The update check itself fails here, and each failure is posted as a check_failed telemetry event
 * that carries the desktop token as a bearer.
 */
using System.Text.Json;
using SirketAnaliz.Licensing;
using Velopack;

namespace SirketAnaliz.Tests.Licensing;

/// <summary>
/// Güncelleme bilgisi (yalnız başarılı bir lisans adımından gelir), GuncellemeServisi ve telemetri.
/// Velopack kurulu olmayan bir uygulamada denetim yapmaz (NotInstalledException): feed'e gidilmez.
/// </summary>
public class GuncellemeServisiTests
{
    private static async Task<(LisansDuzenegi, GuncellemeServisi)> Kur(bool aktive, string sürüm = "1.0.5", string? telemetri = null)
    {
        // Program.Main gibi (süreçte bir kez): UpdateManager bu olmadan kurulamaz.
        if (!Velopack.Locators.VelopackLocator.IsCurrentSet) VelopackApp.Build().Run();
        // A successful activation stores the update block: latest 1.2.0, minimum 1.0.0 and
        // recommended below 1.1.0.
        var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        if (aktive) await d.Yonetici.Aktive("ABC-123", "1.0.0");
        // Telemetry goes to the test server unless another address is given. The token callback
        // supplies the stored desktop token.
        var tel = new TelemetryIstemci(new HttpClient(), telemetri ?? d.Sunucu.Adres, d.Yonetici.MasaustuJetonuOku);
        return (d, new GuncellemeServisi(d.Yonetici, sürüm, tel, d.Saat));
    }

    /// <summary>
    /// Returns the event names of every update telemetry request the server received, in arrival
    /// order.
    /// </summary>
    private static string[] Olaylar(LisansDuzenegi d) => d.Sunucu.İstekler.Where(i => i.Yol == "/api/v1/telemetry/update")
        .Select(i => JsonDocument.Parse(i.Gövde).RootElement.GetProperty("event").GetString()!).ToArray();

    [Theory]
    [InlineData(6, true)]
    [InlineData(8, false)]
    public async Task Guncelleme_bilgisi_yedi_gunden_eskiyse_sayilmaz(int gün, bool var)
    {
        var (d, _) = await Kur(aktive: true);
        await using var _d = d;
        // Advancing the fixed clock ages the stored info. Six days is within the seven-day limit
        // and eight days is not.
        d.Saat.Şimdi += TimeSpan.FromDays(gün);
        Assert.Equal(var, d.Yonetici.GuncellemeBilgisiniOku() is not null);
    }

    [Fact]
    public async Task Guncelleme_bilgisi_yokken_kontrol_calisan_surumu_guncel_sayar_ve_hicbir_yere_gitmez()
    {
        // Without activation there is no update info, so the running version counts as current and
        // no request is sent.
        var (d, servis) = await Kur(aktive: false);
        await using var _d = d;
        var durum = await servis.KontrolEt();
        Assert.Equal(("1.0.5", null, SurumDurumu.Guncel, false), (durum.CurrentSurum, durum.LatestSurum, durum.SurumKilidi, durum.IndirmeyeHazir));
        Assert.Empty(d.Sunucu.İstekler);
    }

    [Fact]
    public async Task Kurulu_olmayan_uygulamada_kontrol_check_failed_bildirir_durumu_bilgiden_doner()
    {
        var (d, servis) = await Kur(aktive: true);
        await using var _d = d;
        var durum = await servis.KontrolEt();

        // The running version 1.0.5 meets the 1.0.0 minimum but is below the recommended 1.1.0, so
        // the status is GuncellemeOnerilir. Nothing is ready to download.
        Assert.Equal(("1.2.0", "1.0.0", "beta", false, SurumDurumu.GuncellemeOnerilir, "ab12"),
            (durum.LatestSurum, durum.MinAllowed, durum.Channel, durum.IndirmeyeHazir, durum.SurumKilidi, durum.Sha256));
        Assert.Equal(durum, servis.SonDurum);
        var tel = d.Sunucu.İstekler.Single(i => i.Yol == "/api/v1/telemetry/update");
        Assert.Equal("Bearer " + d.Yonetici.MasaustuJetonuOku(), tel.Yetki);
        var gövde = JsonDocument.Parse(tel.Gövde).RootElement;
        Assert.Equal("check_failed", gövde.GetProperty("event").GetString());
        Assert.Contains("not installed", gövde.GetProperty("errorMessage").GetString());
        // No request ever reached the feed path.
        Assert.DoesNotContain(d.Sunucu.İstekler, i => i.Yol.StartsWith("/feed"));
    }

    [Fact]
    public async Task Telemetriye_ulasilamasa_da_kontrol_sonucunu_doner()
    {
        // Telemetry cannot reach this address, yet KontrolEt still returns. Version 0.9.0 is below
        // the 1.0.0 minimum, so the status is SertKilit.
        var (d, servis) = await Kur(aktive: true, sürüm: "0.9.0", telemetri: "http://127.0.0.1:9");
        await using var _d = d;
        var durum = await servis.KontrolEt();
        Assert.Equal((SurumDurumu.SertKilit, false), (durum.SurumKilidi, durum.IndirmeyeHazir));
    }

    [Fact]
    public async Task Kurulu_olmayan_uygulamada_IndirHazirla_indirmeye_baslamaz()
    {
        var (d, servis) = await Kur(aktive: true);
        await using var _d = d;
        var durum = await servis.IndirHazirla();
        Assert.False(durum.IndirmeyeHazir);
        // The only event posted is check_failed.
        Assert.Equal(["check_failed"], Olaylar(d));
    }
}
