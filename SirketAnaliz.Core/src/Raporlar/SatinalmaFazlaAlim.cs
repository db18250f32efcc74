/*
 * Flags products bought well beyond what sold in the period and estimates the purchase value,
 * excluding tax, tied up in the unsold surplus. Çalıştır reads the period and store filter plus
 * the two thresholds by the keys Metadata declares. It sums the monthly product summaries per
 * product, filters them, and sorts by tied value. That one sorted list then feeds the table rows,
 * the bar chart and the summary cards.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>Rapor 11 — Satınalma fazla alımı: dönemde alınan &gt; dönemde satılan × kat
/// (eşik parametri) → aşırı alınan ürünler, depoda çürüyen sermaye. Kasa/para — sert filtre.</summary>
public sealed class SatinalmaFazlaAlim : IRapor
{
    /// <summary>Rapor metadata'sı — Satış Hızı/valör gibi aynı iskelet.</summary>
    public RaporMetadata Metadata { get; } = new(
        Id: "11",
        Ad: "Satınalma fazla alım",
        Kategori: "Satınalma",
        Tier: RaporTier.Para,
        Özet: "Satışına göre aşırı alınan ürünler — depoda çürüyen sermaye.",
        Parametreler: new[]
        {
            new RaporParametre("donem", "Dönem", ParametreTipi.DönemAralığı, Zorunlu: true),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza, Zorunlu: false),
            new RaporParametre("kat", "Fazla alım katı", ParametreTipi.Eşik, Zorunlu: false,
                Yardım: "Alış ≥ satış × kat ise sinyal (varsayılan 2)."),
            new RaporParametre("minadet", "Min. alış adedi", ParametreTipi.Eşik, Zorunlu: false,
                Yardım: "Bu adedin altındaki alımlar gürültü (varsayılan 5)."),
        },
        DonemModu: DonemModu.Aralik);

    /// <summary>Rapor 11 yürütmesi — UrunAyOzeti'nden alış &gt; satış × kat filtreleri.</summary>
    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> p)
    {
        var filtre = Parametre.Filtre(p);
        decimal kat = Parametre.Sayı(p.GetValueOrDefault("kat")) ?? 2m;
        decimal minAdet = Parametre.Sayı(p.GetValueOrDefault("minadet")) ?? 5m;
        // A zero or negative multiplier makes satış × kat at most zero, so every purchase would
        // pass the test; it falls back to 2 instead.
        if (kat <= 0) kat = 2m;

        // ToDictionary throws if two products share an Id.
        var ürün = veri.Ürünler().ToDictionary(u => u.Id);

        // Monthly rows are summed per product over the whole period before any threshold is
        // applied. With kat 2 and minadet 5, bought 10 and sold 4 is listed (10 ≥ 8, surplus 6),
        // while bought 10 and sold 6 is not (10 < 12). Fazla > 0 matters when kat is below 1,
        // where alış ≥ satış × kat can hold with alış < satış.
        var aşırı = veri.UrunAyOzeti(filtre)
            .GroupBy(o => o.UrunId)
            .Select(g =>
            {
                decimal a = g.Sum(o => o.AlisAdet);
                decimal alTl = g.Sum(o => o.AlisNetTlHaric);
                decimal s = g.Sum(o => o.SatisAdet);
                // BağlıTl is the surplus share of the purchase amount, for example (10 − 4) / 10 ×
                // 500 = 300. The a > 0 guard avoids division by zero.
                return new
                {
                    UrunId = g.Key,
                    Kod = ürün.TryGetValue(g.Key, out var u) ? u.Kod : g.Key.ToString(),
                    Ad = u?.Ad ?? "(ürün)",
                    AlMik = a,
                    SatMik = s,
                    Fazla = a - s,
                    BağlıTl = a > 0 ? (a - s) / a * alTl : 0m,
                };
            })
            .Where(x => x.AlMik >= minAdet && x.AlMik >= x.SatMik * kat && x.Fazla > 0m)
            .OrderByDescending(x => x.BağlıTl)
            .ToList();

        // Values are rounded only for display, so sorting uses the unrounded figures.
        var satır = aşırı.Select(x => RaporYardimci.Satir(
            ("kod", x.Kod),
            ("ad", x.Ad),
            ("alis", TrBicim.Sayı(Math.Round(x.AlMik, 2))),
            ("satis", TrBicim.Sayı(Math.Round(x.SatMik, 2))),
            ("fazla", TrBicim.Sayı(Math.Round(x.Fazla, 2))),
            ("bagli", TrBicim.Para(Math.Round(x.BağlıTl, 2))))).ToList();

        // The chart is drawn from the list sorted by tied value, limited to 12.
        var grafik = RaporYardimci.IlkNGrafik(aşırı, 12, "urun", x => x.Ad, "bagli", x => Math.Round(x.BağlıTl, 2));
        var kolon = new[]
        {
            new RaporKolon("kod", "Stok Kodu", KolonTipi.Metin),
            new RaporKolon("ad", "Ürün", KolonTipi.Metin),
            new RaporKolon("alis", "Alış Adedi", KolonTipi.Sayı),
            new RaporKolon("satis", "Satış Adedi", KolonTipi.Sayı),
            new RaporKolon("fazla", "Fazla", KolonTipi.Sayı),
            new RaporKolon("bagli", "Bağlı Para (KDV hariç)", KolonTipi.Para),
        };
        // The total card sums unrounded values before rounding, so it can differ slightly from the
        // sum of the rounded row values.
        return new RaporSonuc(kolon, satır, new[]
        {
            new OzetKart("Fazla alım", $"{TrBicim.Sayı(aşırı.Count)} ürün"),
            new OzetKart("Toplam bağlı para", TrBicim.Para(Math.Round(aşırı.Sum(x => x.BağlıTl), 2))),
            new OzetKart("Eşik", $"alış ≥ satış × {kat:0.##}"),
        }, new GrafikSpec(GrafikTipi.Çubuk, "urun", "bagli", grafik));
    }
}
