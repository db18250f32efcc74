/*
 * Builds a per-product report of items that sell in the chain during the chosen period but never
 * sell in some active stores. It reads stores, products and product-store-month summaries from the
 * canonical data. It groups the positive-sales rows by product and compares each product's selling
 * stores with the active store list. The result, filtered and sorted by revenue, becomes table
 * rows, a top-10 chart and summary cards.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>
/// 13. Mağaza körlüğü — ürün bazlı: <b>zincirde satan</b> ama <b>bazı mağazalarda hiç satılmayan</b>
/// ürünler. Min. eşik adet üzeri, ≥1 mağaza satıyor &amp; ≥1 aktif mağaza satmıyor. Mağaza-ürün listesi yerine
/// kompakt sonuç (ürün başına satan/kör mağaza sayısı + körlerin adları). Satış matrisi temelli.
/// </summary>
public sealed class MagazaKorlugu : IRapor
{
    public RaporMetadata Metadata { get; } = new RaporMetadata("13", "Mağaza körlüğü", "Operasyon", RaporTier.Para,
        "Zincirde satan ama bazı mağazalarda hiç satılmayan ürünler.",
        new[]
        {
            new RaporParametre("donem", "Dönem", ParametreTipi.DönemAralığı, true, null),
            new RaporParametre("kdv", "KDV", ParametreTipi.KdvAnahtarı, false, null),
            new RaporParametre("esik", "Min. zincir satış adedi", ParametreTipi.Eşik, false, "Bu adedin altındaki ürünler gürültü sayılır (varsayılan 20).")
        },
        DonemModu.Aralik);

    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> p)
    {
        var f = Parametre.Filtre(p); bool kdv = f.KdvDahil;
        // The threshold falls back to 20 whenever Parametre.Sayı yields null for "esik".
        decimal eşik = Parametre.Sayı(p.GetValueOrDefault("esik")) ?? 20m;

        // Only stores flagged MağazaMı are counted, both as sellers and as candidate blind stores.
        var aktif = veri.Mağazalar().Where(m => m.MağazaMı).ToList();
        var aktifId = aktif.Select(m => m.Id).ToHashSet();
        var ürün = veri.Ürünler().ToDictionary(u => u.Id);

        var zincirFiltre = new VeriFiltre(f.Başlangıç, f.Bitiş, null, kdv);
        var kör = veri.UrunMagazaAyOzeti(zincirFiltre)
            .Where(o => o.SatisAdet > 0 && aktifId.Contains(o.MagazaId))   // iade-net<0 = noise, mağaza-körlüğü sayılmaz
            .ToList()
            .GroupBy(o => o.UrunId)
            .Select(g =>
            {
                // A store with several monthly rows for the product counts once here.
                var satanMğ = g.Select(o => o.MagazaId).ToHashSet();
                decimal zinAdet = g.Sum(o => o.SatisAdet);
                // Blind stores are the active stores missing from the seller set; with 5 active
                // stores of which 3 sell, two names land here.
                var körMağ = aktif.Where(m => !satanMğ.Contains(m.Id)).Select(m => m.Ad).ToList();
                bool bulundu = ürün.TryGetValue(g.Key, out var u);
                // An id missing from the product table still gets a row, with the id as code and
                // "(ürün)" as name. Revenue is sales minus returns on the chosen VAT basis, summed
                // over the kept rows only.
                return new { UrunId = g.Key, Kod = bulundu ? u!.Kod : g.Key.ToString(), Ad = u?.Ad ?? "(ürün)", Adet = zinAdet,
                    Ciro = g.Sum(o => o.Satis.Seç(kdv) - o.Iade.Seç(kdv)),
                    SatanMğ = satanMğ.Count, KörMğ = körMağ };
            })
            .Where(x => x.Adet >= eşik && x.KörMğ.Count > 0 && x.SatanMğ >= 1)
            .OrderByDescending(x => x.Ciro)
            .ToList();

        // The blind-store text keeps at most 8 names, so 11 blind stores show 8 names plus " …"
        // while "kor" still reads 11.
        var satirlar = kör.Select(x => RaporYardimci.Satir(("kod", x.Kod), ("ad", x.Ad),
            ("satan", TrBicim.Sayı(x.SatanMğ)), ("kor", TrBicim.Sayı(x.KörMğ.Count)),
            ("adet", TrBicim.Sayı(Math.Round(x.Adet, 2))), ("ciro", TrBicim.Para(Math.Round(x.Ciro, 2))),
            ("kormagaza", string.Join(", ", x.KörMğ.Take(8)) + (x.KörMğ.Count > 8 ? " …" : "")))).ToList();

        // The list is already ordered by revenue, so the chart shows the ten highest-revenue
        // products, each bar sized by its blind-store count.
        var grafik = RaporYardimci.IlkNGrafik(kör, 10,
            "urun", x => x.Ad, "kor", x => x.KörMğ.Count);

        var kolonlar = new[]
        {
            new RaporKolon("kod", "Stok Kodu", KolonTipi.Metin),
            new RaporKolon("ad", "Ürün", KolonTipi.Metin),
            new RaporKolon("satan", "Satan Mğz", KolonTipi.Sayı, true),
            new RaporKolon("kor", "Kör Mğz", KolonTipi.Sayı, true),
            new RaporKolon("adet", "Zincir Adet", KolonTipi.Sayı, true),
            new RaporKolon("ciro", "Zincir Ciro", KolonTipi.Para, true),
            new RaporKolon("kormagaza", "Hiç Satmayan Mağazalar", KolonTipi.Metin) };
        var kartlar = new[] {
            new OzetKart("Körlük tespiti", TrBicim.Sayı(kör.Count) + " ürün"),
            new OzetKart("Aktif mağaza", TrBicim.Sayı(aktif.Count)),
            new OzetKart("Not", "Satış matrisi temelli; stok>0 inceltmesi Melsania mutabakatı (Kapı 3) sonrası") };

        return new RaporSonuc(kolonlar, satirlar, kartlar, new GrafikSpec(GrafikTipi.Çubuk, "urun", "kor", grafik));
    }
}
