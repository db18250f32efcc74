/*
 * Builds the net turnover report for a period and an optional store filter from per-store monthly
 * summaries, with returns subtracted from sales. One set of summary rows feeds three views:
 * overall totals for the cards, a per-store table sorted by net turnover, and a year/month series
 * for the line chart. Every amount goes through Seç with the same kdv flag, so the cards, the
 * table and the chart all use one tax basis and their totals agree.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Core.Raporlar;

/// <summary>
/// Ciro raporu: dönem ve mağaza bazında net ciro. Hangi mağaza parayı gerçekten taşıyor.
/// Satış iadesi düşülür; iptaller değerden hiç girmez.
/// </summary>
public sealed class ToplamCiro : IRapor
{
    public RaporMetadata Metadata { get; } = new(
        Id: "14",
        Ad: "Toplam ciro",
        Kategori: "Ciro",
        Tier: RaporTier.Hijyen,
        Özet: "Dönem ve mağaza bazında net ciro — satış iadesi düşülür, iptal hariç.",
        Parametreler:
        [
            new RaporParametre("donem", "Dönem", ParametreTipi.DönemAralığı, Zorunlu: true),
            new RaporParametre("magazalar", "Mağaza", ParametreTipi.Mağaza, Zorunlu: false),
            new RaporParametre("kdv", "KDV dahil tutarla göster", ParametreTipi.KdvAnahtarı,
                Zorunlu: false, Yardım: "Varsayılan KDV hariç; açılırsa KDV dahil ciro."),
        ],
        DonemModu: DonemModu.Aralik);

    public RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object?> parametreler)
    {
        // The filter built from the parameters carries the KDV choice and also goes into
        // MagazaAyOzeti, so the period and store selection are applied once, in the data layer.
        var filtre = Parametre.Filtre(parametreler);
        var kdv    = filtre.KdvDahil;
        var ozet = veri.MagazaAyOzeti(filtre);
        // The id-to-name lookup covers every store, not only the filtered ones; ToDictionary
        // throws if two stores share an Id.
        var adlar = veri.Mağazalar().ToDictionary(m => m.Id, m => m.Ad);

        // The headline totals sum every summary row, so they equal the sum of the table rows
        // below.
        decimal ciro  = ozet.Sum(o => o.Satis.Seç(kdv));
        decimal iade  = ozet.Sum(o => o.Iade.Seç(kdv));
        var net = ciro - iade;

        // Each store's monthly rows are merged into one row, for example sales 1000 and returns
        // 200 give a net of 800. Sorting by net descending places a store whose returns exceed its
        // sales, and so has a negative net, at the bottom.
        var satirlar = ozet.GroupBy(o => o.MagazaId)
            .Select(g =>
            {
                var s = g.Sum(o => o.Satis.Seç(kdv));
                var i = g.Sum(o => o.Iade.Seç(kdv));
                // A store id that is missing from the lookup is still shown, labelled with its id.
                return new { Ad = adlar.GetValueOrDefault(g.Key, $"Mağaza {g.Key}"),
                             Satış = s, İade = i, Net = s - i,
                             Belge = g.Sum(o => o.SatisBelgeSayisi) };
            })
            .OrderByDescending(x => x.Net).ToList();

        // Table cells become formatted strings here, while the chart values below stay numeric.
        var tablo = satirlar.Select(x => RaporYardimci.Satir(
            ("magaza", x.Ad), ("satis", TrBicim.Para(x.Satış)), ("iade", TrBicim.Para(x.İade)),
            ("net", TrBicim.Para(x.Net)), ("belge", TrBicim.Sayı(x.Belge)))).ToList();

        // Aylık trend: seçili tüm mağazaların net cirosu.
        var trend = ozet.GroupBy(o => new { o.Yil, o.Ay })
            .OrderBy(g => g.Key.Yil).ThenBy(g => g.Key.Ay)
            .Select(g => RaporYardimci.Satir(
                ("ay",   $"{g.Key.Ay:00}.{g.Key.Yil}"),
                ("ciro", Math.Round(g.Sum(o => o.Satis.Seç(kdv) - o.Iade.Seç(kdv)), 2))))
            .ToList();

        // The column keys must match the keys used in the table rows above.
        return new RaporSonuc(
            new[]
            {
                new RaporKolon("magaza", "Mağaza", KolonTipi.Metin),
                new RaporKolon("satis",  "Satış",       KolonTipi.Para),
                new RaporKolon("iade",   "İade (−)",    KolonTipi.Para),
                new RaporKolon("net",    "NET CİRO",    KolonTipi.Para),
                new RaporKolon("belge",  "Belge",       KolonTipi.Sayı),
            },
            tablo,
            new[]
            {
                new OzetKart("Net ciro",         TrBicim.Para(net)),
                new OzetKart("Satış cirosu",     TrBicim.Para(ciro)),
                new OzetKart("İade (düşülen)",   TrBicim.Para(iade)),
                new OzetKart("Satış belgesi",    TrBicim.Sayı(ozet.Sum(o => o.SatisBelgeSayisi))),
                new OzetKart("Tutar",            kdv ? "KDV dahil" : "KDV hariç"),
            },
            new GrafikSpec(GrafikTipi.Çizgi, "ay", "ciro", trend));
    }
}
