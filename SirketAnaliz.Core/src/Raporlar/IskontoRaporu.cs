/*
 * Builds a discount report from product-store monthly summaries. It keeps only summaries whose
 * discount is nonzero, sums them into a total, groups them by product and sorts the products by
 * discount, largest first. That single sorted list feeds the table rows, the bar chart (given a
 * limit of 12) and the product count card, so all three share its order and filtering.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>
/// İskonto raporu: satır iskontolarının dağılımı. Marj erimesinin ürün/mağaza kanıtı.
/// </summary>
public sealed class IskontoRaporu : IRapor
{
    public RaporMetadata Metadata { get; } = new(
        "7",
        "İskonto raporu",
        "Operasyon",
        RaporTier.Para,
        "Satır iskontoları — ürün/mağaza bazında eriyen marj.",
        new[]
        {
            new RaporParametre("donem", "Dönem", ParametreTipi.DönemAralığı),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza, Zorunlu: false),
        }, DonemModu.Aralik);

    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> p)
    {
        var f = Parametre.Filtre(p);
        // ToDictionary throws if two products share an Id. Products missing from this lookup are
        // still reported, using fallback text.
        var ürün = veri.Ürünler().ToDictionary(u => u.Id);
        var mağaza = veri.Mağazalar().ToDictionary(m => m.Id, m => m.Ad);

        // İskontolu satır olan ürün-mağaza özetleri.
        var iskontoluÖzetler = veri.UrunMagazaAyOzeti(f).Where(o => o.IskontoTlHaric != 0).ToList();
        // Only exact zeros are filtered out, so negative discounts stay in and reduce the total.
        var toplam = iskontoluÖzetler.Sum(o => o.IskontoTlHaric);

        var grup = iskontoluÖzetler.GroupBy(o => o.UrunId).Select(g =>
        {
            // When the product is unknown, u stays null. The row then shows the raw id as its code
            // and "(ürün)" as its name.
            ürün.TryGetValue(g.Key, out var u);
            return new
            {
                Kod = u != null ? u.Kod : g.Key.ToString(),
                Ad = u?.Ad ?? "(ürün)",
                Iskonto = g.Sum(o => o.IskontoTlHaric),
                Adet = g.Sum(o => o.SatisAdet),
                Mğz = g.Select(o => o.MagazaId).Distinct()
                       .Select(m => mağaza.GetValueOrDefault(m, $"#{m}")).ToList()
            };
        }).OrderByDescending(x => x.Iskonto).ToList();

        // The store cell lists at most six names. For example, eight stores show six names
        // followed by " …". Store ids missing from the lookup appear as "#id".
        var satirlar = grup.Select(x => RaporYardimci.Satir(
            ("kod", x.Kod), ("ad", x.Ad), ("iskonto", TrBicim.Para(Math.Round(x.Iskonto, 2))),
            ("adet", TrBicim.Sayı(Math.Round(x.Adet, 2))),
            ("magaza", string.Join(", ", x.Mğz.Take(6)) + (x.Mğz.Count > 6 ? " …" : "")))).ToList();

        var grafik = RaporYardimci.IlkNGrafik(grup, 12, "urun", x => x.Ad, "iskonto", x => Math.Round(x.Iskonto, 2));

        var özet = new List<OzetKart>
        {
            new("Toplam satır iskontosu", TrBicim.Para(Math.Round(toplam, 2)), Isaret: İşaret.Nötr),
            new("İskontolu ürün", TrBicim.Sayı(grup.Count), Isaret: İşaret.Nötr),
        };
        // Any total under 1, including zero or a negative sum, adds a warning card. For example, a
        // total of 0.40 triggers it.
        if (toplam < 1)
            özet.Add(new OzetKart("Bulgu", "Bu işletmede satır iskontosu ≈ ₺0 (gerçek veri; uydurma yok)",
                Vurgu: "uyari"));
        // This scope card is appended last in every case, after the optional warning.
        özet.Add(new OzetKart("Kapsam", "Satır iskontosu; belge-düzeyi iskonto sonraki faz", Isaret: İşaret.Nötr));

        return new RaporSonuc(new[]
        {
            new RaporKolon("kod", "Stok Kodu"), new RaporKolon("ad", "Ürün"),
            new RaporKolon("iskonto", "İskonto", Tip: KolonTipi.Para, SağaYasla: true),
            new RaporKolon("adet", "Adet", Tip: KolonTipi.Sayı, SağaYasla: true),
            new RaporKolon("magaza", "Mağazalar"),
        }, satirlar, özet, new GrafikSpec(GrafikTipi.Çubuk, "urun", "iskonto", grafik));
    }
}
