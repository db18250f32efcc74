/*
 * Exercises the client's registration with the relay stub: normal startup registration, refusals
 * from the licence check, the reaction to a Kapan push, re-registration after the relay restarts,
 * and the disabled state when the address is kapali. Outcomes are read from the stub's HTTP
 * endpoints and from the host log, not from client internals.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SirketAnaliz.Host.Uygulama;

namespace SirketAnaliz.Tests.Host;

/// <summary>Aktarıcıya kayıt: relay jetonu, PoP, Kapan ve yeniden bağlantı; lisans denetimi yürürlükte.</summary>
[Collection("Ortam")]
public class AktariciKayitTests
{
    [Fact]
    public async Task Jetonla_Kaydol_PoP_imzasiyla_KaydolOnay_alir_ve_tek_ornek_hem_hizmet_hem_arka_plan_hizmetidir()
    {
        await using var o = await RelayOrtami.Kur();
        // The instance injected as the client is the same object registered as IHostedService, and
        // Single() fails if more than one is registered.
        Assert.Same(o.Istemci, o.Hizmetler.GetServices<IHostedService>().OfType<AktariciIstemciGuvenli>().Single());
        Assert.NotNull(await o.KayitBekle());
        Assert.True(await RelayOrtami.Bekle(() => o.Gunluk().Contains("Aktarıcı kaydı onaylandı (PoP geçti).")));
    }

    [Theory]
    [InlineData(false, false, "Aktarıcı jetonu yok — lisans aktivasyonunu yenileyin.")]
    [InlineData(true, true, "Aktarıcı kaydı reddedildi")]
    public async Task Lisans_denetimi_jetonsuz_ya_da_gomulu_anahtarla_dogrulanamayan_dukkani_kaydetmez(
        bool jeton, bool gomuluAnahtar, string gunlukte)
    {
        // Row one has no relay token at all. Row two has a token but gomuluAnahtar on, and
        // registration is rejected. Either way the stub lists no shop and a request gets
        // dukkan-yok.
        await using var o = await RelayOrtami.Kur(jeton, gomuluAnahtar);
        Assert.True(await RelayOrtami.Bekle(() => o.Gunluk().Contains(gunlukte)));
        Assert.Empty((await o.Get("/stub/dukkanlar")).EnumerateArray());
        var istek = await o.Post("/stub/istek", new { yuk = new { komut = "saglik" } });
        Assert.Equal("dukkan-yok", istek.GetProperty("kod").GetString());
    }

    [Theory]
    [InlineData("dukkan-dusur", true)]
    [InlineData("lisans-iptal", false)]
    public async Task Kapan_yalniz_dukkan_dusur_sebebinde_yeniden_baglanip_kaydolur(string sebep, bool yenidenKaydolur)
    {
        await using var o = await RelayOrtami.Kur();
        var ilk = await o.KayitBekle();
        await o.Post("/stub/kapan", new { sebep });
        // Reconnection shows up as a shop entry whose baglanti_id differs from the first
        // registration's. For lisans-iptal the polled result must stay false until Bekle gives up.
        Assert.Equal(yenidenKaydolur, await RelayOrtami.Bekle(async () =>
            (await o.Get("/stub/dukkanlar")).EnumerateArray().Any(d => d.GetProperty("baglanti_id").GetString() != ilk), 6));
    }

    [Fact]
    public async Task Kopan_baglanti_otomatik_geri_gelince_yeniden_kaydolur()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        await o.AktariciyiYenidenBaslat();
        Assert.NotNull(await o.KayitBekle());
    }

    [Fact]
    public async Task Aktarici_kapaliysa_istemci_devre_disidir_ve_baglanti_isteyen_cagrilar_reddedilir()
    {
        await using var o = await RelayOrtami.Kur(adres: "kapali");
        Assert.Contains("güvenli aktarıcı istemcisi devre dışı", o.Gunluk());
        await Assert.ThrowsAsync<InvalidOperationException>(() => o.PairBaslat());
        Assert.False(await o.Istemci.CihazCikar(1));
        Assert.Equal("aktarici-yok", (await o.Istemci.PairOnayla(1, "t", "android")).Kod);
    }
}
