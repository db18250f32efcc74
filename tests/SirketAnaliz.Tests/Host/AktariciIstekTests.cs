/*
 * Tests unencrypted requests routed through the relay stub and the token-refresh notice. Each test
 * builds a fresh RelayOrtami and waits for registration. It then checks either the reply to a
 * request or the tokens the stub has recorded.
 */
namespace SirketAnaliz.Tests.Host;

/// <summary>Açık (şifresiz) telefon istekleri ve jeton tazeleme bildirimi.</summary>
[Collection("Ortam")]
public class AktariciIstekTests
{
    [Theory]
    [InlineData("{\"komut\":\"saglik\"}", "durum", "ayakta")]
    [InlineData("{\"komut\":\"uçur\"}", "hata", "bilinmeyen-komut")]
    [InlineData("bu json değil", "hata", "yuk-cozulemedi")]
    public async Task Acik_istek_komutuna_gore_yanitlanir_bilinmeyen_ya_da_bozuk_yuk_hata_alir(string yuk, string alan, string deger)
    {
        await using var o = await RelayOrtami.Kur();
        // A request sent before the shop registers gets dukkan-yok from the stub, as the licence
        // test shows, so registration must come first.
        await o.KayitBekle();
        var cevap = await o.Istek(yuk);
        Assert.Equal(deger, cevap.GetProperty(alan).GetString());
    }

    [Fact]
    public async Task JetonTazeleyiBildir_depodaki_relay_jetonunu_aktariciya_gonderir()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        await o.Istemci.JetonTazeleyiBildir();
        var jetonlar = await o.Get("/stub/jetonlar");
        Assert.True(Assert.Single(jetonlar.EnumerateArray()).GetProperty("gecerli").GetBoolean());
    }
}
