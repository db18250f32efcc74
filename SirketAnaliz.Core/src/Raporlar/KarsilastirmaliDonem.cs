/*
 * Compares net revenue for two periods. Period 1 comes from the filter. Period 2 comes from
 * bas2/bit2, and each missing end is shifted back one year from period 1. A local function
 * computes revenue, document count and per-group revenue for each filter. The groups of both
 * periods are then merged so that a group seen in only one period shows zero in the other. Rows
 * are ordered by period-1 revenue, while the chart reorders the same groups by absolute percentage
 * change.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>
/// Karşılaştırmalı dönem: iki dönem net cirosu yan yana (YoY varsayılanı).
/// </summary>
public sealed class KarsilastirmaliDonem : IRapor
{
    public RaporMetadata Metadata { get; } = new(
        "4",
        "Karşılaştırmalı dönem",
        "Ciro",
        RaporTier.Hijyen,
        "İki dönemin net cirosu yan yana — grup bazında büyüme/erime.",
        new[]
        {
            new RaporParametre("donem", "Dönem 1", ParametreTipi.DönemAralığı),
            new RaporParametre("bas2", "Dönem 2 başlangıç", ParametreTipi.İkinciDönem,
                Zorunlu: false, Yardım: "Boş bırakılırsa geçen yılın aynı aralığı."),
            new RaporParametre("bit2", "Dönem 2 bitiş", ParametreTipi.İkinciDönem,
                Zorunlu: false, Yardım: "Boş bırakılırsa geçen yılın aynı aralığı."),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza, Zorunlu: false),
            new RaporParametre("kdv", "KDV", ParametreTipi.KdvAnahtarı, Zorunlu: false),
        }, DonemModu.CiftAralik);

    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> p)
    {
        var f = Parametre.Filtre(p);
        var kdv = f.KdvDahil;
        // Each end of period 2 falls back on its own, so supplying only one of bas2/bit2 still
        // shifts the other.
        var bas2 = Parametre.Tarih(p.GetValueOrDefault("bas2")) ?? f.Başlangıç.AddYears(-1);
        var bit2 = Parametre.Tarih(p.GetValueOrDefault("bit2")) ?? f.Bitiş.AddYears(-1);
        // Period 2 reuses the store list and the VAT choice, so both periods are measured over the
        // same scope.
        var f2 = new VeriFiltre(bas2, bit2, f.MağazaIdleri, kdv);

        var ürün = veri.Ürünler().ToDictionary(u => u.Id);
        (decimal ciro, long belge, Dictionary<string, decimal> grp) DönemÖzeti(VeriFiltre filtre)
        {
            var m = veri.MagazaAyOzeti(filtre);
            // Net revenue is sales minus returns. The kdv flag picks which amount is used, so
            // summary cards and group rows follow the same VAT choice.
            decimal ciro = m.Sum(o => o.Satis.Seç(kdv) - o.Iade.Seç(kdv));
            long belge = m.Sum(o => o.SatisBelgeSayisi);
            // Products not found, or with a null group name, are pooled under "—".
            var grp = veri.UrunMagazaAyOzeti(filtre).GroupBy(o =>
                ürün.TryGetValue(o.UrunId, out var u) ? u.GrupAd ?? "—" : "—")
              .ToDictionary(g => g.Key, g => g.Sum(o => o.Satis.Seç(kdv) - o.Iade.Seç(kdv)));
            return (ciro, belge, grp);
        }
        // Change is measured against the absolute old value. For example, new 80 and old 100 gives
        // -20, and new 150 and old -100 gives 250. A zero old value yields 0 if the new value is
        // also zero, otherwise 100.
        decimal DeğişimYüzdesi(decimal yeni, decimal eski) => eski == 0 ? (yeni == 0 ? 0 : 100)
            : (yeni - eski) / Math.Abs(eski) * 100m;

        var d1 = DönemÖzeti(f); var d2 = DönemÖzeti(f2);
        var gruplar = d1.grp.Keys.Union(d2.grp.Keys)
            .Select(g =>
            {
                // A group absent from one period reads as 0 there through TryGetValue's default.
                d1.grp.TryGetValue(g, out var a); d2.grp.TryGetValue(g, out var b);
                return new { Grup = g, D1 = a, D2 = b, Δ = DeğişimYüzdesi(a, b) };
            }).OrderByDescending(x => x.D1).ToList();

        var satirlar = gruplar.Select(x => RaporYardimci.Satir(
            ("grup", x.Grup),
            ("d1", TrBicim.Para(Math.Round(x.D1, 2))), ("d2", TrBicim.Para(Math.Round(x.D2, 2))),
            ("degisim", TrBicim.Yüzde(Math.Round(x.Δ, 1))))).ToList();

        // Sorting by absolute change lets large declines compete with large gains for the ten
        // chart slots.
        var grafik = RaporYardimci.IlkNGrafik(gruplar.OrderByDescending(x => Math.Abs(x.Δ)),
            10, "grup", x => x.Grup, "degisim", x => Math.Round(x.Δ, 1));

        // The change card is marked "iyi" when period 1 is at least period 2 and "hata" otherwise.
        // Only period 1's document count is shown.
        var özet = new[]
        {
            new OzetKart("Dönem 1 net ciro", TrBicim.Para(Math.Round(d1.ciro, 2))),
            new OzetKart("Dönem 2 net ciro", TrBicim.Para(Math.Round(d2.ciro, 2))),
            new OzetKart("Değişim", TrBicim.Yüzde(Math.Round(DeğişimYüzdesi(d1.ciro, d2.ciro), 1)),
                Vurgu: d1.ciro >= d2.ciro ? "iyi" : "hata"),
            new OzetKart("Dönem 1 belge", TrBicim.Sayı(d1.belge)),
            new OzetKart("Tutar", kdv ? "KDV dahil" : "KDV hariç"),
        };

        return new RaporSonuc(new[]
        {
            new RaporKolon("grup", "Grup"),
            new RaporKolon("d1", "Dönem 1", Tip: KolonTipi.Para, SağaYasla: true),
            new RaporKolon("d2", "Dönem 2", Tip: KolonTipi.Para, SağaYasla: true),
            new RaporKolon("degisim", "Değişim", Tip: KolonTipi.Yüzde, SağaYasla: true),
        }, satirlar, özet, new GrafikSpec(GrafikTipi.Çubuk, "grup", "degisim", grafik));
    }
}
