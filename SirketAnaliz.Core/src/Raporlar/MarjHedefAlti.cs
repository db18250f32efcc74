/*
 * Finds products whose actual profit margin over a period falls below their configured target, and
 * ranks them by the profit lost. Sales-document lines are kept only when their cost is reliable
 * and the product has a positive target. Those lines are grouped per product, and margin is
 * computed on cost rather than on revenue. The shortfall list then feeds the table rows, the
 * summary cards and a top-10 bar chart, so all three share one ordering.
 */
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>
/// Hedef kâr marjı DETEKSİYONU — istisna değil, fırsat: hangi ürünlerin kâr
/// yüzdesi hedefin altında?
/// <para>
/// Hedef kaynağı: KARYUZDE (kaynakta tanımlı; 0 veya boş = hedef yok —
/// araç ÜRETMEZ). Gerçek marj: (satış hariç KDV − maliyet) ×100 / maliyet
/// (ciro-bazlı DEĞİL). Yalnız maliyeti güvenilir satış satırları hesaba
/// girer.
/// </para>
/// </summary>
public sealed class MarjHedefAlti : IRapor
{
    public RaporMetadata Metadata { get; } = new(
        Id: "3",
        Ad: "Kâr marjı hedef altı",
        Kategori: "Kâr/Zarar",
        Tier: RaporTier.Para,
        Özet: "Gerçek marjı hedef kâr yüzdesinin altında kalan ürünler — eriyen kâr.",
        Parametreler: new[]
        {
            new RaporParametre("donem", "Dönem", ParametreTipi.DönemAralığı,
                Zorunlu: true),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza),
            new RaporParametre("kdv", "KDV", ParametreTipi.KdvAnahtarı,
                Yardım: "Maliyet KDV hariç türetilir; karşılaştırma her zaman KDV hariç (tutarlılık için)."),
        });

    public RaporSonuc Çalıştır(IKanonikVeri veri,
        IReadOnlyDictionary<string, object?> parametreler)
    {
        var filtre = Parametre.Filtre(parametreler);
        // Products are keyed by Id so that each sales line can look up its target; two products
        // with the same Id make ToDictionary throw.
        var ürünler = veri.Ürünler().ToDictionary(u => u.Id);
        var satırlar = veri.SatışSatırları(filtre)
            .Where(s => s.BelgeTipi == BelgeTipi.Satış).ToList();

        // Hedef tanımlı ürünler.
        var hedefliÜrün = ürünler.Values.Count(u =>
            u.HedefKarYuzde is > 0);

        // Requiring every line's cost to be above zero means each group's cost total is positive
        // as well.
        var hedef = satırlar
            .Where(s => s.MaliyetGuvenilir && s.MaliyetTutar > 0
                     && ürünler.TryGetValue(s.UrunId, out var p)
                     && p.HedefKarYuzde is > 0)
            .GroupBy(s => s.UrunId)
            .Select(g =>
            {
                var p = ürünler[g.Key];
                var ciro = g.Sum(s => s.SatırTutar.Hariç);
                var maliyet = g.Sum(s => s.MaliyetTutar);
                // Revenue is the VAT-excluded line amount. Example: revenue 120 and cost 100 give
                // (120−100)/100×100 = 20%.
                var marj = maliyet > 0 ? (ciro - maliyet) / maliyet * 100m : 0m;
                var hedefYüzde = p.HedefKarYuzde!.Value;
                // KAYIP KÂR = (hedef − gerçek) / 100 × maliyet.
                var kayip = (hedefYüzde - marj) / 100m * maliyet;
                return (Kod: p.Kod, Ad: p.Ad, Grup: p.GrupAd ?? "—",
                    SatışTl: ciro, MaliyetTl: maliyet, GerçekMarj: marj,
                    Hedef: hedefYüzde, Fark: hedefYüzde - marj, KayıpTl: kayip);
            })
            // Hedefin altında kalanlar (eşit/üstü = olması gereken yer).
            .Where(x => x.GerçekMarj < x.Hedef)
            .OrderByDescending(x => x.KayıpTl)
            .ToList();

        var satırDegerler = hedef.Select(x =>
            RaporYardimci.Satir(
                ("kod", x.Kod), ("ad", x.Ad), ("grup", x.Grup),
                ("satis", TrBicim.Para(x.SatışTl)),
                ("gercek", TrBicim.Yüzde(Math.Round(x.GerçekMarj, 2))),
                ("hedef", TrBicim.Yüzde(Math.Round(x.Hedef, 2))),
                ("kayip", TrBicim.Para(Math.Round(x.KayıpTl, 2))))).ToList();

        // Unlike the target filter, this counts distinct products on any sales line whose cost is
        // unreliable, whether or not that product has a target.
        var maliyetsizÜrün = satırlar.Where(s => !s.MaliyetGuvenilir)
            .Select(s => s.UrunId).Distinct().Count();
        var kayıp = hedef.Sum(x => x.KayıpTl);

        // Hedef (KARYUZDE) hiçbir üründe tanımlı değilse durum kutucuğunda
        // bildirilir.
        var özet = new List<OzetKart>();
        // With no targeted product the loss cards would just show zero, so a warning card replaces
        // them.
        if (hedefliÜrün == 0)
        {
            özet.Add(new OzetKart("Durum",
                "Hedef kâr marjı (KARYUZDE) tanımlı değil — yapılandırma gerekli",
                "uyari"));
        }
        else
        {
            özet.Add(new OzetKart("Hedef-altı kayıp", TrBicim.Para(Math.Round(kayıp, 2))));
            özet.Add(new OzetKart("Hedef-altı ürün", TrBicim.Sayı(hedef.Count)));
        }
        özet.Add(new OzetKart("Hedefli ürün", TrBicim.Sayı(hedefliÜrün)));
        özet.Add(new OzetKart("Maliyetsiz ürün", TrBicim.Sayı(maliyetsizÜrün)));
        özet.Add(new OzetKart("Maliyet", "FIFO · KDV hariç (Melsania kâr ekranıyla mutabakat)"));

        // Receives the list already sorted by loss, along with a count of 10 and the key names
        // that the GrafikSpec below uses.
        var grafik = RaporYardimci.IlkNGrafik(hedef, 10,
            "urun", x => x.Ad,
            "kayip", x => Math.Round(x.KayıpTl, 2));

        return new RaporSonuc(
            Kolonlar:
            [
                new("kod", "Stok Kodu", KolonTipi.Metin),
                new("ad", "Ürün", KolonTipi.Metin),
                new("grup", "Grup", KolonTipi.Metin),
                new("satis", "Satış", KolonTipi.Para, true),
                new("gercek", "Gerçek Marj", KolonTipi.Yüzde, true),
                new("hedef", "Hedef Marj", KolonTipi.Yüzde, true),
                new("kayip", "Eksik Kâr", KolonTipi.Para, true),
            ],
            Satırlar: satırDegerler,
            Özet: özet,
            Grafik: new GrafikSpec(GrafikTipi.Çubuk, "urun", "kayip", grafik));
    }
}
