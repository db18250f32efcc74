/*
 * Builds one dashboard summary from per-store monthly summaries and per-product sales for the
 * filter's period. Totals are summed once, then the same summaries are spread into month buckets
 * to form trend arrays. Revenue and returns follow the filter's KdvDahil choice, while loss,
 * discount and the loss-making amount always use the VAT-exclusive fields. A product-summary pass
 * and a stock-state query feed the dead-stock count, and everything ends up as Kalem items inside
 * one Panel.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Seçili dönem için panel özeti: ciro, satış adedi, görünür kayıp ve sinyal kalemleri
/// (zararına satış, hedef-altı marj, ölü/bağlı stok, iskonto/iade) aylık trendleriyle.
/// </summary>
public static class PanelServisi
{
    public static Panel Hesapla(IKanonikVeri veri, VeriFiltre f, string dönemEtiket)
    {
        var kdvDahil = f.KdvDahil;
        var mağazaIdleri = f.MağazaIdleri;

        // Zararına satış yalnız mutabakatı onaylanmışsa tutar olarak gösterilir ve kayba eklenir.
        var zararOnaylı = DogrulamaDurumu.Onaylı("panel-zararina");

        var ozetler = veri.MagazaAyOzeti(f);
        var ciro = ozetler.Sum(o => o.Satis.Seç(kdvDahil));
        var ciroAdet = ozetler.Sum(o => o.SatisAdet);
        var maliyetsizAdet = ozetler.Sum(o => o.MaliyetsizSatir);
        var zarar = ozetler.Sum(o => o.ZararTlHaric);
        var zararli = ozetler.Sum(o => o.ZararliSatir);
        var iskonto = ozetler.Sum(o => o.IskontoTlHaric);
        var iade = ozetler.Sum(o => o.Iade.Seç(kdvDahil));
        var sizinti = iskonto + iade;
        // Loss always includes discount plus returns; the loss-making amount is added only when
        // verified, so it can never appear in the total while its item shows no amount.
        var kayip = zararOnaylı ? zarar + iskonto + iade : iskonto + iade;

        // Aylık trend dizileri
        var aySayısı = Math.Max(1, (f.Bitiş.Year - f.Başlangıç.Year) * 12 + (f.Bitiş.Month - f.Başlangıç.Month) + 1);
        var zararAy = new decimal[aySayısı];
        var kayipAy = new decimal[aySayısı];
        foreach (var o in ozetler)
        {
            // Out-of-range summaries are clamped into the first or last bucket rather than
            // dropped, so the trend sums still match the totals.
            var i = AyIndeks(o.Yil, o.Ay, aySayısı, f);
            zararAy[i] += o.ZararTlHaric;
            kayipAy[i] += o.IskontoTlHaric + o.Iade.Seç(kdvDahil);
        }

        // True as soon as any single product has a positive target margin.
        var hedefMarj = veri.Ürünler().Any(u => u.HedefKarYuzde > 0m);
        // Satılmayan ürün = stok durumunda elde stoğu olup seçili dönemde satırı bulunmayan ürün
        var satılanlar = veri.UrunAyOzeti(f).Where(o => o.SatisAdet > 0m).Select(o => o.UrunId).ToHashSet();
        // Counts the entries StokDurumu returns, not distinct product ids. A product whose sales
        // quantity is zero or below in every summary counts as unsold.
        var olustok = veri.StokDurumu(mağazaIdleri).Count(d => !satılanlar.Contains(d.UrunId));

        // When not verified, the amount and trend are null and the status becomes mutabakat, so no
        // unverified loss-making figure is shown.
        var zararKalem = zararOnaylı
            ? new Kalem("zararina", "Zararına satış", Math.Round(zarar, 2), zararli, "ok",
                maliyetsizAdet > 0 ? $"Maliyetsiz ürün: {maliyetsizAdet:N0} (hesap dışı)" : null,
                zararAy.Select(v => Math.Round(v, 2)).ToArray(), "2")
            : new Kalem("zararina", "Zararına satış", null, zararli, "mutabakat",
                "Maliyet alış faturalarından türetiliyor — doğrulanıyor" + (maliyetsizAdet > 0 ? $" · maliyetsiz ürün: {maliyetsizAdet:N0}" : ""), null, "2");

        var kalemler = new List<Kalem>
        {
            zararKalem,
            hedefMarj
                ? new Kalem("marj", "Hedef-altı marj", null, null, "ok", "Rapordan inceleyin", null, "3")
                : new Kalem("marj", "Hedef-altı marj", null, null, "yapilandirilmamis", "Ürün/grup hedef kâr marjları (KARYUZDE) tanımlı değil", null, "3"),
            new Kalem("olustok", "Ölü/bağlı stok", null, olustok, "mutabakat",
                "Seçili dönemde satışı olmayan, elde stoğu görünen ürün; stok birim semantiği doğrulanıyor", null, "15"),
            new Kalem("sizinti", "İskonto/İade", Math.Round(sizinti, 2), null, "ok",
                iskonto < 1m ? "Bu işletmede satır iskontosu düşük" : null, kayipAy.Select(v => Math.Round(v, 2)).ToArray(), "7")
        };

        // Amounts are rounded to 2 decimals, while quantity keeps 3.
        return new Panel(dönemEtiket, Math.Round(ciro, 2), Math.Round(ciroAdet, 3), Math.Round(kayip, 2), kdvDahil, kalemler, maliyetsizAdet);
    }

    private static int AyIndeks(int yıl, int ay, int aySayısı, VeriFiltre f)
    {
        // Start November, summary February next year: 12 + (2-11) = 3, the fourth bucket.
        var i = (yıl - f.Başlangıç.Year) * 12 + (ay - f.Başlangıç.Month);
        return Math.Clamp(i, 0, aySayısı - 1);
    }

    public sealed record Kalem(string id, string ad, decimal? tl, decimal? adet, string durum, string? not, decimal[]? trend, string rapor);
    public sealed record Panel(string donem, decimal ciro, decimal ciroAdet, decimal gorunurKayip, bool kdvDahil, IReadOnlyList<Kalem> kalemler, int maliyetsizUrun = 0, string? veriZamani = null, string? kaynak = null);
}
