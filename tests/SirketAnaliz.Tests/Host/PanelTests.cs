/*
 * Checks the dashboard figures on the shared sample data, and the same dashboard and a saved
 * report requested through the relay as a phone would. The first test calls PanelServisi.Hesapla
 * directly for the first quarter. The second writes the extra data into a SQL database, binds the
 * settings to it and waits for the shop to register with the relay. It then sends "rapor" and
 * "panel" requests and reads the JSON replies.
 */
using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Host.Uygulama;
using SirketAnaliz.Tests.Core;

namespace SirketAnaliz.Tests.Host;

/// <summary>Panel (PanelServisi) ve telefonun aktarıcıdan gelen "panel"/"rapor" istekleri, örnek veride.</summary>
[Collection("Ortam")]
public class PanelTests(RaporDuzenegi d) : IClassFixture<RaporDuzenegi>
{
    [Fact]
    public void Panel_ciroyu_adedi_gorunur_kaybi_ve_dort_kalemi_aylik_trendle_verir()
    {
        // The filter covers the first quarter, and "Q1" is passed as the period label.
        var p = PanelServisi.Hesapla(d.Veri, new VeriFiltre(new(2025, 1, 1), new(2025, 3, 31)), "Q1");
        // Satış 1760 + 1280 (17 + 13 adet); görünür kayıp = iskonto 10 (Şub) + iade 40 (Mar); zararına
        // satış (Çay, 50) mutabakat onayı olmadan tutarsız, yalnız satır sayısıyla.
        Assert.Equal((3040m, 30m, 50m, 2), (p.ciro, p.ciroAdet, p.gorunurKayip, p.maliyetsizUrun));
        var k = p.kalemler.ToDictionary(x => x.id);
        // Items come in this fixed order, which is why the relay test can read olustok at index 2.
        Assert.Equal(["zararina", "marj", "olustok", "sizinti"], p.kalemler.Select(x => x.id));
        // The loss-making item carries no lira amount and no trend, only a count of 1 and the
        // status mutabakat.
        Assert.Equal((null, 1m, "mutabakat", null), (k["zararina"].tl, k["zararina"].adet, k["zararina"].durum, k["zararina"].trend));
        Assert.EndsWith("maliyetsiz ürün: 2", k["zararina"].not);
        Assert.Equal(("ok", "3"), (k["marj"].durum, k["marj"].rapor));
        Assert.Equal(1m, k["olustok"].adet);   // 104: stok 12, satışı yok
        Assert.Equal(50m, k["sizinti"].tl);
        // Monthly leak trend for the three months: 0, then the 10 discount, then the 40 return,
        // which add up to the 50 in tl.
        Assert.Equal([0m, 10m, 40m], k["sizinti"].trend!);
    }

    [Fact]
    public async Task Aktaricidan_rapor_ve_panel_istegi_sql_verisiyle_yanitlanir()
    {
        using var sql = new SqlDuzenek();
        // The extra rows go in before the relay environment starts. Bagla then points the settings
        // at this database, and KayitBekle makes sure the shop is registered before any request is
        // sent.
        sql.Yaz("MELSANIA", RaporDuzenegi.EkVeri);
        await using var o = await RelayOrtami.Kur();
        RaporDuzenegi.Bagla(o.Hizmetler.GetRequiredService<AyarDeposu>(), sql);
        await o.KayitBekle();

        // Report 14 is limited to store 2 with VAT included. The reply should have one row for
        // Şube, the source Melsania and summary values in Turkish number format.
        var r = await o.Istek(new { komut = "rapor", id = "14", bas = "2025-01-01", bit = "2025-03-31", kdv = true, magazalar = new[] { 2 } });
        Assert.Equal(("14", "Melsania"), (r.GetProperty("metadata").GetProperty("id").GetString(), r.GetProperty("kaynak").GetString()));
        var sonuc = r.GetProperty("sonuc");
        Assert.Equal("Şube", Assert.Single(sonuc.GetProperty("satırlar").EnumerateArray()).GetProperty("magaza").GetString());
        Assert.Equal(["1.408,00 ₺", "1.408,00 ₺", "0,00 ₺", "1", "KDV dahil"],
            sonuc.GetProperty("özet").EnumerateArray().Select(k => k.GetProperty("değer").GetString()));

        var p = await o.Istek(new { komut = "panel", donem = "son6" });
        // The expected label is recomputed with today's date through DonemHesap.TamAylar, so it
        // holds on whatever day the test runs.
        var (bas, bit) = DonemHesap.TamAylar(6, DateTime.Today);
        Assert.Equal($"Son 6 ay ({bas:yyyy-MM} → {bit:yyyy-MM})", p.GetProperty("donem").GetString());
        // Son 6 ay: Merkez'de 103'ten 4 + 2 adet, net 40 + 20; stoklu üç ürünün hiçbiri satılmadı.
        Assert.Equal((60m, 6m, 0m), (p.GetProperty("ciro").GetDecimal(), p.GetProperty("ciroAdet").GetDecimal(), p.GetProperty("gorunurKayip").GetDecimal()));
        // Index 2 is the olustok item: all three stocked products went unsold.
        Assert.Equal(3m, p.GetProperty("kalemler")[2].GetProperty("adet").GetDecimal());
        Assert.NotNull(p.GetProperty("veriZamani").GetString());

        var q = await o.Istek(new { komut = "panel", donem = "ozel", bas = "2025-01-01", bit = "2025-03-31" });
        // The custom period over the same quarter gives the 3040 turnover that the direct
        // computation gave.
        Assert.Equal(("2025-01-01 → 2025-03-31", 3040m), (q.GetProperty("donem").GetString(), q.GetProperty("ciro").GetDecimal()));
    }
}
