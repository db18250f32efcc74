/*
 * Builds a per-product report from production stock movements: for each product it compares the
 * quantity entered with the quantity that left, and ranks products by that difference. Metadata
 * declares a required period parameter and an optional store parameter. Çalıştır filters movements
 * by those parameters and keeps only production documents. It groups them by product, subtracts
 * out from in, drops zero differences and returns table rows, summary lines and a bar chart. When
 * there are no production movements it returns an empty one-column table with a warning status
 * instead.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Core.Ortak;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>Kasap + Fire (dönüşüm) — reyona giren ile çıkan/satılan farkı (gizli fire).</summary>
public sealed class KasapFire : IRapor
{
    public RaporMetadata Metadata { get; } = new("10", "Kasap analizi (fire)", "Üretim/Fire", RaporTier.Para,
        "Reyona giren ile çıkan/satılan farkı — gizli fire.", [
            new("donem", "Dönem", ParametreTipi.DönemAralığı, true),
            new("magazalar", "Mağaza", ParametreTipi.Mağaza),
        ], DonemModu.Aralik);

    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> p)
    {
        var filtre = Parametre.Filtre(p);
        // Product lookup by Id; ToDictionary throws if two products share an Id.
        var ürün = veri.Ürünler().ToDictionary(u => u.Id);
        var dönüşüm = veri.StokHareketleri(filtre).Where(h => h.BelgeTipi == BelgeTipi.Üretim).ToList();
        // No production movements at all: return a warning result rather than an empty five-column
        // table.
        if (dönüşüm.Count == 0)
            return new(
                [new("ad", "Ürün", KolonTipi.Metin, false)],
                [],
                [new("Durum", "veri-yok — bu işletmede üretim/dönüşüm (kasap) hareketi yok", "uyari"),
                 new("Not", "Mantık hazır; gerçek demo şarküteri/kasaplı Melsania örnek DB'si ister (uydurma demo yok)", null)],
                new GrafikSpec(GrafikTipi.Yok, null, null, null));
        var liste = dönüşüm.GroupBy(h => h.UrunId).Select(g =>
        {
            var giren = g.Where(x => x.Giriş).Sum(x => x.Miktar);
            var çıkan = g.Where(x => !x.Giriş).Sum(x => x.Miktar);
            // Example: 10 in and 7.5 out gives fire 2.5. For an unknown product id the code falls
            // back to the id text and, since u is then null, the name falls back to "(ürün)".
            return (kod: ürün.TryGetValue(g.Key, out var u) ? u.Kod : g.Key.ToString(), ad: u?.Ad ?? "(ürün)", giren, çıkan, fire: giren - çıkan);
        }).Where(x => x.fire != 0).OrderByDescending(x => x.fire).ToList();

        var satirlar = liste.Select(x => RaporYardimci.Satir(
            ("kod", x.kod), ("ad", x.ad),
            ("giren", TrBicim.Sayı(Math.Round(x.giren, 2))),
            ("cikan", TrBicim.Sayı(Math.Round(x.çıkan, 2))),
            ("fire", TrBicim.Sayı(Math.Round(x.fire, 2))))).ToList();
        // Chart data comes from the already-sorted list, with 12 passed as the count.
        var grafik = RaporYardimci.IlkNGrafik(liste, 12, "ad", k => k.ad, "fire", k => Math.Round(k.fire, 2));
        // The summary counts products with a non-zero difference and every production movement,
        // including those that netted to zero.
        return new(
            [new("kod", "Stok Kodu", KolonTipi.Metin, false), new("ad", "Ürün", KolonTipi.Metin, false),
             new("giren", "Giren", KolonTipi.Sayı), new("cikan", "Çıkan", KolonTipi.Sayı), new("fire", "Fire", KolonTipi.Sayı)],
            satirlar,
            [new("Fire tespiti", $"{TrBicim.Sayı(liste.Count)} ürün"), new("Toplam üretim hareketi", TrBicim.Sayı(dönüşüm.Count))],
            new GrafikSpec(GrafikTipi.Çubuk, "ad", "fire", grafik));
    }
}
