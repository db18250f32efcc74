/*
 * Builds a per-cashier sales report of net turnover, sales document count, average basket and
 * returns. Çalıştır filters sales by the period, store and VAT parameters and groups documents by
 * cashier. It nets sales against returns using VAT-inclusive or VAT-exclusive totals as the filter
 * selects. It then sorts cashiers by net turnover and returns table rows, overall totals and a bar
 * chart.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Core.Ortak;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>Kasiyer Analizi — kasiyer başına ciro, işlem sayısı, iade (kaçak/zafiyet sinyali).</summary>
public sealed class KasiyerAnalizi : IRapor
{
    public RaporMetadata Metadata { get; } = new("9", "Kasiyer analizi", "Operasyon", RaporTier.Para,
        "Kasiyer başına ciro, işlem ve iade — kaçak/zafiyet sinyali.",
        [new("donem", "Dönem", ParametreTipi.DönemAralığı, true), new("magazalar", "Mağaza", ParametreTipi.Mağaza),
         new("kdv", "KDV", ParametreTipi.KdvAnahtarı)], DonemModu.Aralik);

    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> p)
    {
        var f = Parametre.Filtre(p);
        // This flag picks the amount through Seç for every sum and also sets the "Tutar" summary
        // text.
        var kdv = f.KdvDahil;
        // Cashier names by Id; ToDictionary throws on duplicate ids.
        var adlar = veri.Kasiyerler().ToDictionary(k => k.Id, k => k.Ad);
        // Documents without a cashier are grouped under 0 and shown as "#0" unless a cashier with
        // Id 0 exists.
        var liste = veri.Satışlar(f).GroupBy(b => b.KasiyerId ?? 0).Select(g =>
        {
            var sat = g.Where(x => x.BelgeTipi == BelgeTipi.Satış).ToList();
            var iad = g.Where(x => x.BelgeTipi == BelgeTipi.Satışİadesi).ToList();
            // Document types other than sales and sales returns count toward neither side.
            // Example: sales 1000 and returns 150 give ciro 850.
            var ciro = sat.Sum(x => x.ToplamTutar.Seç(kdv)) - iad.Sum(x => x.ToplamTutar.Seç(kdv));
            // A cashier with only returns gets a negative ciro and sorts last.
            return (ad: adlar.GetValueOrDefault(g.Key, $"#{g.Key}"), ciro, belge: sat.Count,
                    iade: iad.Sum(x => x.ToplamTutar.Seç(kdv)), iadeBelge: iad.Count,
                    sepet: sat.Count > 0 ? ciro / sat.Count : 0m);
        }).OrderByDescending(x => x.ciro).ToList();

        var satirlar = liste.Select(x => RaporYardimci.Satir(
            ("kasiyer", x.ad), ("ciro", TrBicim.Para(Math.Round(x.ciro, 2))), ("belge", TrBicim.Sayı(x.belge)),
            ("sepet", TrBicim.Para(Math.Round(x.sepet, 2))),
            ("iade", TrBicim.Para(Math.Round(x.iade, 2))), ("iadebelge", TrBicim.Sayı(x.iadeBelge)))).ToList();
        var grafik = RaporYardimci.IlkNGrafik(liste, 12, "kasiyer", k => k.ad, "ciro", k => Math.Round(k.ciro, 2));
        // The totals are summed over the per-cashier list, so they include the "#0" group.
        return new(
            [new("kasiyer", "Kasiyer", KolonTipi.Metin, false), new("ciro", "Net Ciro", KolonTipi.Para),
             new("belge", "Belge", KolonTipi.Sayı), new("sepet", "Ort. Sepet", KolonTipi.Para),
             new("iade", "İade", KolonTipi.Para), new("iadebelge", "İade Belge", KolonTipi.Sayı)],
            satirlar,
            [new("Kasiyer sayısı", TrBicim.Sayı(liste.Count)),
             new("Toplam net ciro", TrBicim.Para(Math.Round(liste.Sum(x => x.ciro), 2))),
             new("Toplam iade", TrBicim.Para(Math.Round(liste.Sum(x => x.iade), 2))),
             new("Tutar", kdv ? "KDV dahil" : "KDV hariç")],
            new GrafikSpec(GrafikTipi.Çubuk, "kasiyer", "ciro", grafik));
    }
}
