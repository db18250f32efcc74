/*
 * Computes each product's daily sales rate over the chosen period and roughly how many days the
 * current stock would last at that rate. The inclusive day count, stock summed per product, and
 * sales-type lines summed per product combine into one tuple per product. Tuples are kept from the
 * minimum quantity up, then sorted by rate. The same list feeds rows, the chart and the cards.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>Rapor 1 — Satış hızı / valör: ürün günlük hız = adet / gün sayısı, kalma ≈ stok / hız.
/// Stok kaynağı TBL_STOK_MAIN.BAKIYE bir genel toplamdır.</summary>
public sealed class SatisHizi : IRapor
{
    /// <summary>Rapor metadata'sı.</summary>
    public RaporMetadata Metadata { get; } = new(
        Id: "1",
        Ad: "Satış hızı / valör",
        Kategori: "Stok",
        Tier: RaporTier.Hijyen,
        Özet: "Ürün günlük satış hızı ve eldeki stokun kaç gün gideceği.",
        Parametreler: new[]
        {
            new RaporParametre("donem", "Dönem", ParametreTipi.DönemAralığı, Zorunlu: true),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza, Zorunlu: false),
            new RaporParametre("esik", "Min. satış adedi", ParametreTipi.Eşik, Zorunlu: false,
                Yardım: "Bu adedin altındaki ürünler listelenmez (varsayılan 1)."),
        },
        DonemModu: DonemModu.Aralik);

    /// <summary>Rapor 1 yürütmesi. Hesap adet bazlıdır; para tutarı kullanılmaz.</summary>
    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> p)
    {
        var filtre = Parametre.Filtre(p);
        decimal eşik = Parametre.Sayı(p.GetValueOrDefault("esik")) ?? 1m;
        // The day count is inclusive, so 1 to 31 of a month gives 30 + 1 = 31. Math.Max keeps a
        // reversed or same-day range at 1 or more, so the rate never divides by zero.
        int gün = Math.Max(1, (int)Math.Round((filtre.Bitiş.Date - filtre.Başlangıç.Date).TotalDays) + 1);

        var ürün = veri.Ürünler().ToDictionary(u => u.Id);
        // Stock is summed across the stores in the filter. Products with no stock row get 0 from
        // TryGetValue's default.
        var stok = veri.StokDurumu(filtre.MağazaIdleri)
            .GroupBy(d => d.UrunId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Miktar));

        // Only lines of type Satış count, and other document types are dropped. Products whose
        // summed quantity is below esik (default 1) are removed after grouping.
        var hesap = veri.SatışSatırları(filtre)
            .Where(s => s.BelgeTipi == BelgeTipi.Satış)
            .GroupBy(s => s.UrunId)
            .Select(g =>
            {
                decimal adet = g.Sum(s => s.Miktar);
                // For example, 62 units over 31 days give 2 per day, and 50 in stock gives 50 / 2
                // = 25 days. A rate of zero or less leaves kalma null, shown as "—".
                decimal hız = adet / gün;
                stok.TryGetValue(g.Key, out var st);
                decimal? kalma = hız > 0 ? st / hız : null;
                return (Kod: ürün.TryGetValue(g.Key, out var u) ? u.Kod : g.Key.ToString(),
                        Ad: u?.Ad ?? "(ürün)", Adet: adet, Hız: hız, Stok: st, KalmaGün: kalma);
            })
            .Where(x => x.Adet >= eşik)
            .OrderByDescending(x => x.Hız)
            .ToList();

        // The rate is rounded to 3 decimals and shown with its unit as text, which is why its
        // column is Metin rather than Sayı.
        var satır = hesap.Select(x => RaporYardimci.Satir(
            ("kod", x.Kod),
            ("ad", x.Ad),
            ("adet", TrBicim.Sayı(Math.Round(x.Adet, 2))),
            ("hiz", $"{TrBicim.Sayı(Math.Round(x.Hız, 3))} /gün"),
            ("stok", TrBicim.Sayı(Math.Round(x.Stok, 2))),
            ("kalma", x.KalmaGün is { } g ? "≈ " + TrBicim.Sayı(Math.Round(g, 1)) + " gün" : "—")))
            .ToList();

        var grafik = RaporYardimci.IlkNGrafik(hesap, 12, "urun", x => x.Ad, "hiz", x => Math.Round(x.Hız, 3));

        var kolon = new[]
        {
            new RaporKolon("kod", "Stok Kodu", KolonTipi.Metin),
            new RaporKolon("ad", "Ürün", KolonTipi.Metin),
            new RaporKolon("adet", "Dönem Adet", KolonTipi.Sayı),
            new RaporKolon("hiz", "Günlük Hız", KolonTipi.Metin),
            new RaporKolon("stok", "Eldeki Stok", KolonTipi.Sayı),
            new RaporKolon("kalma", "Stokta Kalma", KolonTipi.Metin),
        };
        // The day-count card shows the same divisor used for every rate.
        return new RaporSonuc(kolon, satır, new[]
        {
            new OzetKart("Ürün", TrBicim.Sayı(hesap.Count)),
            new OzetKart("Gün sayısı", TrBicim.Sayı(gün)),
            new OzetKart("Stok kaynağı", "TBL_STOK_MAIN.BAKIYE genel — birim Kapı 3'te doğrulanır"),
        }, new GrafikSpec(GrafikTipi.Çubuk, "urun", "hiz", grafik));
    }
}
