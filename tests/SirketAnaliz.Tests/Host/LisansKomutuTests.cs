/*
 * Runs the command-line license activation against a local relay server that refuses every key, or
 * against an address where nothing answers, and checks the exit code, the printed text and what
 * the program's service registrations then report. Çalıştır points the program at a server through
 * SIRKETANALIZ_API and then calls Komut.Çalıştır. Hizmetler builds a separate provider from
 * Program.Hizmetler, so state is read through new instances rather than the command's own. The
 * update test writes a token and update info straight into the secret store to move the update
 * service from its first result to a locked one.
 */
using System.Text.Json;
using Aktarici;
using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Host;
using SirketAnaliz.Host.Noise;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Host;

/// <summary>
/// <c>--lisans=ANAHTAR</c> ve güncelleme denetimi, programın başlangıcı ve servis kayıtlarıyla;
/// lisans sunucusu yerine stubs/Aktarici (her isteği reddeder) ya da kapalı bir port.
/// </summary>
[Collection("Ortam")]
public sealed class LisansKomutuTests : GeciciKokTesti
{
    /// <summary>
    /// SIRKETANALIZ_API is process-wide, which is why these tests share the "Ortam" collection.
    /// Trimming the output lets the assertions compare the whole text exactly.
    /// </summary>
    private static (int Kod, string Çıktı) Çalıştır(string api, params string[] args)
    {
        Environment.SetEnvironmentVariable("SIRKETANALIZ_API", api);
        var (kod, çıktı) = Komut.Çalıştır(args);
        return (kod, çıktı.Trim());
    }

    /// <summary>
    /// Builds a new container on each call; callers dispose it with using.
    /// </summary>
    private static ServiceProvider Hizmetler()
    {
        var s = new ServiceCollection();
        Program.Hizmetler(s);
        return s.BuildServiceProvider();
    }

    [Fact]
    public async Task Lisans_komutu_yer_tutucu_reddinde_kilitli_yazar_ve_hicbir_sey_saklamaz()
    {
        var (app, adres) = await Sunucu.BaslatAsync();
        await using var _ = app;
        var (kod, çıktı) = Çalıştır(adres, "--lisans=ABC-123");

        // Exit code 1 and the refusal text and code come from LisansUclari, so the expected line
        // follows the server's constants.
        Assert.Equal((1, $"Kilitli: {LisansUclari.RetMesaji} ({LisansUclari.RetKodu})"), (kod, çıktı));
        using var sp = Hizmetler();
        Assert.Equal(LisansDurum.AktivasyonGerekli, sp.GetRequiredService<ILisansYonetici>().DurumOku().Durum);
        // Although activation was refused, the server kept this machine's PoP and Noise public
        // keys under its machine id, and the pair must equal what the local key holders return.
        Assert.Equal((sp.GetRequiredService<MakineAnahtarciligi>().AcikAnahtarBase64(), sp.GetRequiredService<DukkanAnahtarcisi>().AcikAnahtarBase64Url()),
            Sunucu.Durum(app).AktivasyonAnahtarlari[MakineKimligi.Üret()]);
    }

    [Fact]
    public void Lisans_komutu_sunucuya_ulasamazsa_aktivasyon_gerekli_ve_network_yazar()
    {
        // Nothing listens on this local port, so the request fails and the reason printed is
        // "network".
        var (kod, çıktı) = Çalıştır("http://127.0.0.1:9", "--lisans=ABC-123");
        Assert.Equal((1, "AktivasyonGerekli: Lisans sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edin. (network)"), (kod, çıktı));
    }

    [Fact]
    public async Task Guncelleme_denetimi_bilgisiz_guncel_doner_bilgiyle_check_failed_yer_tutucuya_Bearer_ile_ulasir()
    {
        var (app, adres) = await Sunucu.BaslatAsync();
        await using var _ = app;
        // The command is run only for its startup side effects; its result is ignored.
        Çalıştır(adres, "--lisans=ABC-123");  // VelopackApp Main'de ilk iş olarak çalışır
        using var sp = Hizmetler();
        var servis = sp.GetRequiredService<IGuncellemeServisi>();

        var durum = await servis.KontrolEt();
        // With no update info stored, the check reports 1.0.0 as current, nothing ready to
        // download, and posts no telemetry.
        Assert.Equal(("1.0.0", SurumDurumu.Guncel, false), (durum.CurrentSurum, durum.SurumKilidi, durum.IndirmeyeHazir));
        Assert.Empty(Sunucu.Durum(app).Telemetri);

        // Başarılı bir lisans adımının bırakacağı bilgi ve jeton, gizli depo üzerinden.
        var depo = sp.GetRequiredService<IGizliDepo>();
        depo.Yaz("lisans_jeton", "masaustu-jetonu");
        // The stored info names channel beta, latest 1.3.0 and a feed under the relay's address,
        // so the next check reaches that server.
        depo.Yaz("lisans_guncelleme_bilgi", JsonSerializer.Serialize(new GuncellemeBilgi("beta", DateTimeOffset.UtcNow,
            "1.3.0", adres + "/feed", "1.1.0", "1.2.0", null)));
        durum = await servis.KontrolEt();
        Assert.Equal(("1.3.0", "beta", SurumDurumu.SertKilit, false), (durum.LatestSurum, durum.Channel, durum.SurumKilidi, durum.IndirmeyeHazir));
        var kayıt = Assert.Single(Sunucu.Durum(app).Telemetri);
        // The failed check posts exactly one telemetry event, check_failed, carrying the stored
        // token in a Bearer header.
        Assert.Equal(("Bearer masaustu-jetonu", "check_failed"), (kayıt.Authorization, kayıt.Govde!.Value.GetProperty("event").GetString()));
    }
}
