/*
 * Lists sale lines whose tax-exclusive amount is below their cost over a period and an optional
 * store filter. It keeps only positive-quantity lines of the Satış document type. Products with
 * unreliable cost are counted apart and left out of the loss. The remaining loss lines are
 * enriched from the product catalog and sorted by loss, largest first. Only the table is capped at
 * TabloLimit rows; the total, the counts and the top-10 chart use the full list. The comparison
 * always uses SatırTutar.Hariç, whatever the kdv parameter says.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>
/// 2 · Zararına satılan ürünler. Maliyet = ürünün ağırlıklı alış fiyatı.
/// Zarar = alış maliyeti − satış; kâr satırları dışarıda.
///
/// Satırlarda doğrudan `urunler.fiyat` KULLANILMIYOR: hem KDV ayrımı belirsiz olduğu hem
/// fiyatın ürünün o satışındaki değil GÜNCEL olduğu için. `SatırTutar` her zaman KDV hariç
/// — maliyetle aynı taban, karşılaştırma KDV'yle oynayamaz.
/// </summary>
public sealed class ZararinaSatilan : IRapor
{
    public RaporMetadata Metadata { get; } = new(
        Id: "2",
        Ad: "Zararına satılan ürünler",
        Kategori: "Kâr/Zarar",
        Tier: RaporTier.Para,
        Özet: "Satış fiyatı maliyetin altında kalan kalemler — doğrudan kanayan para.",
        Parametreler:
        [
            new RaporParametre("donem",  "Dönem",  ParametreTipi.DönemAralığı, Zorunlu: true),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza,       Zorunlu: false),
            new RaporParametre("kdv", "KDV dahil tutarla karşılaştır", ParametreTipi.KdvAnahtarı,
                Zorunlu: false,
                Yardım: "Maliyet KDV hariç alış-türevli; karşılaştırma her zaman KDV hariç yapılır (tutarlılık için)."),
        ],
        DonemModu: DonemModu.Aralik);

    /// <summary>
    /// Caps the table rows only; the totals are not affected.
    /// </summary>
    const int TabloLimit = 1000;

    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> parametreler)
    {
        var filtre = Parametre.Filtre(parametreler);
        // The catalog is keyed by product id for the lookups below; ToDictionary throws on a
        // duplicate id.
        var ürünler = veri.Ürünler().ToDictionary(u => u.Id);

        var satışlar = veri.SatışSatırları(filtre)
            .Where(s => s.BelgeTipi == BelgeTipi.Satış)   // iadeler değerlendirmeye dahil değil
            .Where(s => s.Miktar > 0)                      // toptan iade guard'ı
            .ToList();

        // Maliyeti bilinmeyenler "zarar" değil, "veri yok" — sayı olarak ayrı dürüst uyarı.
        var maliyetsiz = satışlar.Where(s => !s.MaliyetGuvenilir).Select(s => s.UrunId).Distinct().Count();

        // The comparison is strict, so a sale exactly at cost is not a loss. Lines without
        // reliable cost never reach this point. Example: Hariç 80 against a MaliyetTutar of 100
        // gives a Zarar of 20.
        var kalemler = satışlar
            .Where(s => s.MaliyetGuvenilir && s.SatırTutar.Hariç < s.MaliyetTutar)
            .Select(s =>
            {
                // If the product is not in the catalog, ü stays null and the row falls back to the
                // id as its code, a placeholder name and a dash for the group.
                ürünler.TryGetValue(s.UrunId, out var ü);
                var satis = s.SatırTutar.Hariç;
                return new
                {
                    Kod = ü?.Kod ?? s.UrunId.ToString(),
                    Ad = ü?.Ad ?? "(ürün bulunamadı)",
                    Grup = ü?.GrupAd ?? "—",
                    Miktar = s.Miktar,
                    Satış = satis,
                    Maliyet = s.MaliyetTutar,
                    Zarar = s.MaliyetTutar - satis,   // veri işareti neyse gerçek kayıp o — elleme
                };
            })
            .OrderByDescending(x => x.Zarar)
            .ToList();

        // The list is already sorted by loss, so the cap keeps the largest losses.
        var tabloSatirlari = kalemler.Take(TabloLimit).Select(x => RaporYardimci.Satir(
            ("kod", x.Kod), ("ad", x.Ad), ("grup", x.Grup), ("miktar", x.Miktar),
            ("satis", x.Satış), ("maliyet", x.Maliyet), ("zarar", x.Zarar))).ToList();

        // The total is summed over every loss line, including those cut from the table.
        var toplamZarar = kalemler.Sum(x => x.Zarar);
        var kirp = kalemler.Count > TabloLimit;

        // Grafik için tam set: ürüne göre grupla, büyükten küçüğe, en yüksek 10.
        var ürünBazlı = kalemler.GroupBy(x => x.Kod)
            .Select(g => new
            {
                Ad = g.First().Ad,   // bütün kalemler aynı stok kodu
                Zarar = Math.Round(g.Sum(x => x.Zarar), 2),
            })
            .OrderByDescending(x => x.Zarar).ToList();

        // The list passed in is already sorted by product loss, descending; n is 10.
        var grafik = RaporYardimci.IlkNGrafik(ürünBazlı, n: 10,
            xAnahtar: "urun",  x: g => g.Ad,
            yAnahtar: "zarar",      y: g => g.Zarar);

        // The loss card passes the raw total and the Kayıp sign as well as the formatted text.
        var kartlar = new List<OzetKart>
        {
            new("Toplam zarar", TrBicim.Para(toplamZarar), "hata", toplamZarar, "TL", İşaret.Kayıp),
            new("Zararlı kalem",  TrBicim.Sayı(kalemler.Count), Rakam: kalemler.Count, Birim: "adet"),
            new("Maliyetsiz ürün", TrBicim.Sayı(maliyetsiz), Rakam: maliyetsiz, Birim: "adet"),
            new("Maliyet", "alış faturası · KDV hariç · ağırlıklı ort."),
        };
        // This card is added only when the table was truncated, so the reader knows the total
        // covers more rows than are shown.
        if (kirp) kartlar.Add(new OzetKart("Tabloda gösterilen", $"en yüksek {TabloLimit} (toplam {TrBicim.Sayı(kalemler.Count)} kalem)"));

        // The warnings argument is null when every product had reliable cost; otherwise it carries
        // one message with the count.
        return new RaporSonuc(
            new[]
            {
                new RaporKolon("kod",    "Stok Kodu", KolonTipi.Metin, Yer: KolonYer.Alt),
                new RaporKolon("ad",     "Ürün",      KolonTipi.Metin, Yer: KolonYer.Başlık),
                new RaporKolon("grup",   "Grup",      KolonTipi.Metin, Yer: KolonYer.Alt),
                new RaporKolon("miktar", "Miktar",      KolonTipi.Sayı, Yer: KolonYer.Alt),
                new RaporKolon("satis",  "Satış Tutarı", KolonTipi.Para, Yer: KolonYer.Alt),
                new RaporKolon("maliyet", "Maliyet",     KolonTipi.Para, Yer: KolonYer.Alt),
                new RaporKolon("zarar",  "ZARAR",       KolonTipi.Para, Yer: KolonYer.Sağ, Renk: KolonRenk.Kayıp),
            },
            tabloSatirlari, kartlar,
            Grafik: new GrafikSpec(GrafikTipi.Çubuk, "urun", "zarar", grafik),
            Hero: new HeroSpec(toplamZarar, İşaret.Kayıp,
                Alt: $"{kalemler.Count} kalem · toplam kayıp", Birim: "TL"),
            null,
            DogrulamaDurumu.Onaylı(Metadata.Id),
            maliyetsiz > 0 ? new[] { $"{maliyetsiz} ürün alış faturası olmadığı için hesaba katılmadı." } : null);
    }
}
