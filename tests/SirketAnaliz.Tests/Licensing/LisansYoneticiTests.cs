/*
 * Tests how LisansYonetici decides licence state from stored data, the clock and the server's
 * answers, using LisansDuzenegi. Aktive, Doğrula and SerbestBırak call the local server and store
 * or clear tokens depending on the response. DurumOku decides offline: a stored lasting refusal
 * beats a valid token, a clock moved back more than five minutes locks, and an invalid token gets
 * seven days of tolerance from the last local check. Server errors count as network trouble and
 * keep the existing state.
 */
using System.Text.Json;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Licensing;

/// <summary>
/// LisansYonetici: DurumOku'nun sırası ve LisansApiIstemci üzerinden testin yerel sunucusuna
/// giden Aktive, Doğrula ve SerbestBırak.
/// </summary>
public class LisansYoneticiTests
{
    [Fact]
    public async Task Anahtar_yokken_aktivasyon_gerekir_ve_dogrulama_sunucuya_gitmez()
    {
        await using var d = await LisansDuzenegi.Kur();
        // With no stored key, the status is AktivasyonGerekli and Doğrula returns without
        // contacting the server.
        Assert.Equal(LisansDurum.AktivasyonGerekli, d.Yonetici.DurumOku().Durum);
        Assert.Equal(LisansDurum.AktivasyonGerekli, (await d.Yonetici.Doğrula("1.0.0")).Durum);
        Assert.Empty(d.Sunucu.İstekler);
    }

    [Fact]
    public async Task Basarili_aktivasyon_jetonlari_ve_guncelleme_bilgisini_saklar()
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        // Surrounding spaces in the key are trimmed before sending, as the request body shows
        // ABC-123.
        var bilgi = await d.Yonetici.Aktive("  ABC-123 ", "1.0.0");

        // KalanGün counts the days until the subscription end in the token claims.
        Assert.Equal((LisansDurum.Aktif, "Deneme Market", 30), (bilgi.Durum, bilgi.Müşteri, bilgi.KalanGün));
        Assert.Equal("relay-jetonu", d.Yonetici.RelayJetonuOku());
        // A signed token has three dot-separated parts.
        Assert.Equal(3, d.Yonetici.MasaustuJetonuOku().Split('.').Length);
        var g = d.Yonetici.GuncellemeBilgisiniOku()!;
        Assert.Equal(("beta", "1.2.0", "1.0.0", "1.1.0", d.Sunucu.Adres + "/feed"),
            (g.Channel, g.LatestDesktopVersion, g.MinAllowedDesktop, g.RecommendedBelowDesktop, g.FeedBaseUrl));

        // İstekler is a queue of the received requests, and its first entry is the activation.
        Assert.True(d.Sunucu.İstekler.TryDequeue(out var istek));
        Assert.Equal("/api/v1/activate", istek.Yol);
        var gövde = JsonDocument.Parse(istek.Gövde).RootElement;
        Assert.Equal(("ABC-123", "v2-test", "1.0.0", "pop-acik", "noise-acik"),
            (gövde.GetProperty("license_key").GetString(), gövde.GetProperty("machine_id").GetString(),
             gövde.GetProperty("app_version").GetString(), gövde.GetProperty("pop_pub_key_b64").GetString(),
             gövde.GetProperty("noise_pub_key_b64").GetString()));
    }

    [Theory]
    [InlineData(400, LisansDurum.Kilitli, "bad_request")]
    [InlineData(403, LisansDurum.Kilitli, "forbidden")]
    [InlineData(404, LisansDurum.Kilitli, "not_found")]
    [InlineData(409, LisansDurum.Kilitli, "conflict")]
    [InlineData(200, LisansDurum.Kilitli, null)]
    [InlineData(500, LisansDurum.AktivasyonGerekli, "network")]
    [InlineData(503, LisansDurum.AktivasyonGerekli, "network")]
    public async Task Is_karari_reddi_kilitler_sunucu_hatasi_ag_sayilir_hicbiri_saklanmaz(int kod, LisansDurum durum, string? hata)
    {
        await using var d = await LisansDuzenegi.Kur();
        // 200: ok ama masaüstü jetonu yok, ret sayılır.
        d.Cevap = kod == 200 ? (200, """{"ok":true}""") : LisansDuzenegi.Ret(kod, hata!, "Sunucu mesajı.");
        var bilgi = await d.Yonetici.Aktive("ABC-123", "1.0.0");

        // 4xx codes are business refusals, so the result is locked with the server's error code.
        // 500 and 503 count as network trouble with the code network. None of these store a
        // licence, so activation is still required.
        Assert.Equal((durum, hata), (bilgi.Durum, bilgi.HataKodu));
        // The message comes from the server for 4xx, is a generic failure text for a 200 without a
        // token, and is a connectivity text for 5xx.
        Assert.Equal(kod is >= 400 and < 500 ? "Sunucu mesajı." : kod == 200 ? "Lisans doğrulanamadı."
            : "Lisans sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edin.", bilgi.Mesaj);
        Assert.True(d.Yonetici.AktivasyonGerekliMi);
    }

    [Theory]
    [InlineData("license_suspended", LisansDurum.Kilitli)]
    [InlineData("stand_in_refuses", LisansDurum.Aktif)]
    public async Task Kalici_ret_gecerli_jetondan_once_gelir_sonraki_basari_temizler(string hata, LisansDurum çevrimdışı)
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        await d.Yonetici.Aktive("ABC-123", "1.0.0");
        d.Cevap = LisansDuzenegi.Ret(403, hata, "Askıya alındı.");
        Assert.Equal(LisansDurum.Kilitli, (await d.Yonetici.Doğrula("1.0.0")).Durum);

        // license_suspended is stored as a lasting refusal, so the offline status stays locked
        // with the server's message and code. stand_in_refuses is not stored, so the still-valid
        // token keeps the licence active.
        var durum = d.Yonetici.DurumOku();
        Assert.Equal(çevrimdışı, durum.Durum);
        if (çevrimdışı == LisansDurum.Kilitli) Assert.Equal(("Askıya alındı.", hata), (durum.Mesaj, durum.HataKodu));

        // A later successful check clears the stored refusal.
        d.Cevap = d.Başarılı();
        Assert.Equal(LisansDurum.Aktif, (await d.Yonetici.Doğrula("1.0.0")).Durum);
        Assert.Equal(LisansDurum.Aktif, d.Yonetici.DurumOku().Durum);
    }

    [Fact]
    public async Task Aktivasyonda_yazilan_yanlis_anahtarin_kalici_reddi_mevcut_lisansi_kilitlemez()
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        await d.Yonetici.Aktive("ABC-123", "1.0.0");
        d.Cevap = LisansDuzenegi.Ret(404, "invalid_key");
        // A refusal for a different key typed in is returned to the caller but leaves the stored
        // licence untouched.
        var ret = await d.Yonetici.Aktive("YANLIS", "1.0.0");
        Assert.Equal((LisansDurum.Kilitli, "invalid_key"), (ret.Durum, ret.HataKodu));
        Assert.Equal(LisansDurum.Aktif, d.Yonetici.DurumOku().Durum);
    }

    [Theory]
    [InlineData(4, LisansDurum.Aktif, null)]
    [InlineData(6, LisansDurum.Kilitli, "clock_rollback")]
    public async Task Saat_bes_dakikadan_fazla_geri_alininca_kilitlenir(int dakika, LisansDurum durum, string? hata)
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        await d.Yonetici.Aktive("ABC-123", "1.0.0");
        // Moving the clock back 4 minutes stays within the limit. Moving it back 6 minutes locks
        // with clock_rollback.
        d.Saat.Şimdi -= TimeSpan.FromMinutes(dakika);
        var bilgi = d.Yonetici.DurumOku();
        Assert.Equal((durum, hata), (bilgi.Durum, bilgi.HataKodu));
    }

    [Theory]
    [InlineData("pro", false, "Lisans geçerli.")]
    [InlineData("DEMO", true, "Deneme sürümü etkin.")]
    public async Task Gecerli_jeton_aktif_kalan_gunle_demo_plan_deneme_sayilir(string plan, bool deneme, string mesaj)
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı(plan);
        await d.Yonetici.Aktive("ABC-123", "1.0.0");
        // 30 days minus 13 hours leaves 29.46 days, which is shown as 29. Plan DEMO marks the
        // licence as a trial and changes the message.
        d.Saat.Şimdi += TimeSpan.FromHours(13);
        var bilgi = d.Yonetici.DurumOku();
        Assert.Equal((LisansDurum.Aktif, deneme, mesaj, 29), (bilgi.Durum, bilgi.Deneme, bilgi.Mesaj, bilgi.KalanGün));
    }

    [Theory]
    [InlineData(2, LisansDurum.ÇevrimdışıTolerans)]
    [InlineData(8, LisansDurum.Kilitli)]
    public async Task Bozuk_jeton_son_yerel_kontrolden_yedi_gun_tolerans_alir(int gün, LisansDurum durum)
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        await d.Yonetici.Aktive("ABC-123", "1.0.0");
        d.Saat.Şimdi += TimeSpan.FromDays(gün);  // jetonun süresi bir günde dolar
        var bilgi = d.Yonetici.DurumOku();
        // Two days after the last local check is within the seven-day tolerance, while eight days
        // locks. Both cases report token_invalid.
        Assert.Equal((durum, "token_invalid"), (bilgi.Durum, bilgi.HataKodu));
    }

    [Fact]
    public async Task Dogrulama_sakli_anahtar_ve_makineyle_gider_ag_hatasinda_cevrimdisi_tolerans_doner()
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        await d.Yonetici.Aktive("ABC-123", "1.0.0");
        d.Cevap = (500, "");
        // Extra fields passed to Doğrula are added to the request body next to the stored key, the
        // machine and the version.
        var bilgi = await d.Yonetici.Doğrula("1.0.1", new Dictionary<string, object> { ["disk"] = "ok" });

        // A 500 counts as network trouble, so the stored valid licence yields offline tolerance.
        Assert.Equal(LisansDurum.ÇevrimdışıTolerans, bilgi.Durum);
        var gövde = JsonDocument.Parse(d.Sunucu.İstekler.Last().Gövde).RootElement;
        Assert.Equal(("ABC-123", "v2-test", "1.0.1", "ok"), (gövde.GetProperty("license_key").GetString(),
            gövde.GetProperty("machine_id").GetString(), gövde.GetProperty("app_version").GetString(),
            gövde.GetProperty("disk").GetString()));
    }

    [Theory]
    [InlineData(200, LisansDurum.AktivasyonGerekli, LisansDurum.AktivasyonGerekli)]
    [InlineData(403, LisansDurum.Kilitli, LisansDurum.Aktif)]
    [InlineData(500, LisansDurum.Aktif, LisansDurum.Aktif)]
    public async Task Serbest_birakma_yerel_lisansi_yalniz_sunucu_onaylayinca_siler(int kod, LisansDurum sonuç, LisansDurum sonra)
    {
        await using var d = await LisansDuzenegi.Kur();
        d.Cevap = d.Başarılı();
        await d.Yonetici.Aktive("ABC-123", "1.0.0");
        var jeton = d.Yonetici.MasaustuJetonuOku();
        d.Cevap = kod == 200 ? (200, """{"ok":true}""") : LisansDuzenegi.Ret(kod, "machine_busy");

        var bilgi = await d.Yonetici.SerbestBırak("1.0.0");
        // Only a 200 deletes the local licence. A 403 reports locked but keeps the licence active,
        // and a 500 reports active with a not-released message.
        Assert.Equal(sonuç, bilgi.Durum);
        if (kod == 500) Assert.Contains("serbest bırakılmadı", bilgi.Mesaj);
        Assert.Equal(sonra, d.Yonetici.DurumOku().Durum);
        var istek = d.Sunucu.İstekler.Last();
        // The deactivate request authenticates with the desktop token read before the call.
        Assert.Equal(("/api/v1/deactivate", "Bearer " + jeton), (istek.Yol, istek.Yetki));
    }
}
