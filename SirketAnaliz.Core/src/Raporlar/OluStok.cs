/*
 * Lists products that have stock on hand but sold no more than a threshold quantity during the
 * period. Per-product sales are built by summing the monthly product summaries. Stock is then
 * summed per product over the selected stores. Each product's sold quantity and catalogue details
 * are joined onto its stock row, falling back to defaults when either is missing. The rows are
 * sorted by stock quantity, largest first, and that order feeds both the table and a top-12 chart.
 */
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>
/// Yavaş hareket / ölü stok — "para gömülü mü?": ELDE stoğu olan,
/// dönemdeki satış adedi eşiği aşmayan ürünler. Satış adedi ürün-ay
/// özetinden dönem toplamı olarak alınır.
/// </summary>
public sealed class OluStok : IRapor
{
    public RaporMetadata Metadata { get; } = new(
        Id: "15",
        Ad: "Yavaş hareket / ölü stok",
        Kategori: "Stok", Tier: RaporTier.Para,
        Özet: "Elde stoğu olan ama dönemde satılmayan ürünler — bağlı sermaye.",
        Parametreler:
        [
            new RaporParametre("donem", "Dönem", ParametreTipi.DönemAralığı, true),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza),
            new RaporParametre("esik", "Az-satış eşiği (adet)", ParametreTipi.Eşik,
                Yardım: "Bu adedin altı 'ölü' sayılır (0 = hiç satılmamış; varsayılan 0)."),
        ]);

    public RaporSonuc Çalıştır(IKanonikVeri veri,
        IReadOnlyDictionary<string, object?> p)
    {
        var filtre = Parametre.Filtre(p);
        // When the threshold is missing or yields no number, it falls back to 0.
        var eşik = Parametre.Sayı(p.GetValueOrDefault("esik")) ?? 0m;
        var ürün = veri.Ürünler().ToDictionary(u => u.Id);
        var mağazalar = filtre.MağazaIdleri;

        // Adds up every month's sales quantity in the filtered period into one total per product.
        var satılan = veri.UrunAyOzeti(filtre)
            .GroupBy(o => o.UrunId)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.SatisAdet));

        var satırlar = veri.StokDurumu(mağazalar)
            .GroupBy(d => d.UrunId)
            .Select(g =>
            {
                var stok = g.Sum(x => x.Miktar);
                // A product with no summary row keeps the default quantity of 0, so it counts as
                // unsold.
                satılan.TryGetValue(g.Key, out var adet);
                ürün.TryGetValue(g.Key, out var u);
                // Stock for a product missing from the catalogue still shows, with its Id as the
                // code and a placeholder name.
                return (Kod: u != null ? u.Kod : g.Key.ToString(), Ad: u?.Ad ?? "(ürün)",
                    Grup: u?.GrupAd ?? "—", Stok: stok, SatAdet: adet);
            })
            .Where(x => x.Stok > 0 && x.SatAdet <= eşik)
            .OrderByDescending(x => x.Stok)
            .ToList();

        var satırlarDeğer =
            satırlar.Select(x => RaporYardimci.Satir(
                ("kod", x.Kod), ("ad", x.Ad), ("grup", x.Grup),
                ("stok", TrBicim.Sayı(Math.Round(x.Stok, 2))),
                ("satadet", TrBicim.Sayı(Math.Round(x.SatAdet, 2))))).ToList();

        // Receives rows already ordered by stock, along with a count of 12 and the key names used
        // in the chart spec.
        var grafik = RaporYardimci.IlkNGrafik(satırlar, 12,
            "urun", x => x.Ad,
            "stok", x => Math.Round(x.Stok, 2));

        return new RaporSonuc(
            Kolonlar:
            [
                new("kod", "Stok Kodu", KolonTipi.Metin),
                new("ad", "Ürün", KolonTipi.Metin),
                new("grup", "Grup", KolonTipi.Metin),
                new("stok", "Eldeki Stok", KolonTipi.Sayı, true),
                new("satadet", "Dönem Satış", KolonTipi.Sayı, true),
            ],
            Satırlar: satırlarDeğer,
            Özet:
            [
                new("Ölü/yavaş ürün", TrBicim.Sayı(satırlar.Count)),
                new("Eşik", eşik == 0m ? "hiç satılmamış" : $"< {eşik:0.##} adet"),
                new("Not", "Bağlı TL Melsania mutabakatına (Kapı 3) kadar iddia edilmez — stok birim semantiği doğrulanıyor"),
            ],
            Grafik: new GrafikSpec(GrafikTipi.Çubuk, "urun", "stok", grafik));
    }
}
