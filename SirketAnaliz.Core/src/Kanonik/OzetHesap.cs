/*
 * Builds the three monthly summary tables from any IKanonikVeri by reading its canonical rows with
 * the caller's filter and aggregating them in memory. Each method groups rows on a tuple of ids
 * plus the calendar year and month of Tarih, and sums quantities and VAT-exclusive/inclusive
 * amounts into KdvliTutar pairs. It then sorts by year, month and ids, so the output order is
 * stable. The class keeps no state, so every call re-reads its data.
 */
namespace SirketAnaliz.Core.Kanonik;

/// <summary>
/// Özet agregasyonunun TEK kaynağı. HERHANGİ IKanonikVeri uygulaması için çalışır.
/// Tutarlar KdvliTutar çifti olarak (hariç ve dahil birlikte) toplanır.
/// </summary>
public static class OzetHesap
{
    public static IReadOnlyList<MagazaAyOzet> MagazaAyOzeti(IKanonikVeri veri, VeriFiltre filtre)
    {
        var satirlar = veri.SatışSatırları(filtre);
        // Mağaza × ay başına satış belgesi sayısı.
        var belgeSayısı = veri.Satışlar(filtre)
                              .Where(b => b.BelgeTipi == BelgeTipi.Satış)
                              .GroupBy(b => (b.MağazaId, b.Tarih.Year, b.Tarih.Month))
                              .ToDictionary(g => g.Key, g => g.LongCount());
        // Groups take lines of every document type, so a store-month whose lines are all of other
        // types still yields a row with zero totals.
        return satirlar.GroupBy(s => (s.MağazaId, s.Tarih.Year, s.Tarih.Month))
            .Select(g =>
            {
                var sat = g.Where(s => s.BelgeTipi == BelgeTipi.Satış).ToList();
                var iade = g.Where(s => s.BelgeTipi == BelgeTipi.Satışİadesi).ToList();
                decimal satMiktar = sat.Sum(s => s.Miktar);
                decimal satH = sat.Sum(s => s.SatırTutar.Hariç);
                decimal satD = sat.Sum(s => s.SatırTutar.Dahil);
                // Abs makes the sign a return is stored with irrelevant: return lines of -3 and 2
                // give iadeMiktar 5.
                decimal iadeMiktar = iade.Sum(s => Math.Abs(s.Miktar));
                decimal iadeH = iade.Sum(s => Math.Abs(s.SatırTutar.Hariç));
                decimal iadeD = iade.Sum(s => Math.Abs(s.SatırTutar.Dahil));
                decimal indirim = sat.Sum(s => s.İndirimTutar);
                var zarar = sat.Where(s => s.ZararlıSatış).ToList();
                decimal zararTutar = zarar.Sum(s => s.ZararTutar);
                // Counts sale lines whose cost is flagged unreliable, not distinct products.
                int guvUyari = sat.Count(s => !s.MaliyetGuvenilir);
                // A store-month with lines but no Satış receipt gets 0, while receipts in a month
                // with no lines produce no row at all.
                long belge = belgeSayısı.TryGetValue(g.Key, out var b) ? b : 0L;
                return new MagazaAyOzet(g.Key.MağazaId, g.Key.Year, g.Key.Month,
                    satMiktar, new KdvliTutar(satH, satD),
                    iadeMiktar, new KdvliTutar(iadeH, iadeD),
                    indirim, zararTutar,
                    zarar.Count, guvUyari,
                    belge);
            })
            .OrderBy(o => o.Yil).ThenBy(o => o.Ay).ThenBy(o => o.MagazaId).ToList();
    }

    public static IReadOnlyList<UrunMagazaAyOzet> UrunMagazaAyOzeti(IKanonikVeri veri, VeriFiltre filtre)
    {
        var satirlar = veri.SatışSatırları(filtre);
        return satirlar.GroupBy(s => (s.UrunId, s.MağazaId, s.Tarih.Year, s.Tarih.Month))
            .Select(g =>
            {
                var sat = g.Where(s => s.BelgeTipi == BelgeTipi.Satış).ToList();
                var iade = g.Where(s => s.BelgeTipi == BelgeTipi.Satışİadesi).ToList();
                decimal satMiktar = sat.Sum(s => s.Miktar);
                decimal satH = sat.Sum(s => s.SatırTutar.Hariç);
                decimal satD = sat.Sum(s => s.SatırTutar.Dahil);
                decimal iadeMiktar = iade.Sum(s => Math.Abs(s.Miktar));
                decimal iadeH = iade.Sum(s => Math.Abs(s.SatırTutar.Hariç));
                decimal iadeD = iade.Sum(s => Math.Abs(s.SatırTutar.Dahil));
                // Cost is summed over reliable sale lines only, and guvenli is false as soon as
                // one sale line is unreliable. With no sale lines, All returns true and maliyet is
                // 0.
                var guv = sat.Where(s => s.MaliyetGuvenilir);
                decimal maliyet = guv.Sum(s => s.MaliyetTutar);
                bool guvenli = sat.All(s => s.MaliyetGuvenilir);
                decimal indirim = sat.Sum(s => s.İndirimTutar);
                return new UrunMagazaAyOzet(g.Key.UrunId, g.Key.MağazaId, g.Key.Year, g.Key.Month,
                    satMiktar, new KdvliTutar(satH, satD),
                    iadeMiktar, new KdvliTutar(iadeH, iadeD),
                    maliyet, guvenli, indirim);
            })
            .OrderBy(o => o.Yil).ThenBy(o => o.Ay).ThenBy(o => o.UrunId).ThenBy(o => o.MagazaId).ToList();
    }

    public static IReadOnlyList<UrunAyOzet> UrunAyOzeti(IKanonikVeri veri, VeriFiltre filtre)
    {
        // Only Satış lines are summed here, and returns are not subtracted.
        var satisOzet = veri.SatışSatırları(filtre)
            .Where(s => s.BelgeTipi == BelgeTipi.Satış)
            .GroupBy(s => (s.UrunId, s.Tarih.Year, s.Tarih.Month))
            .ToDictionary(g => g.Key,
                g => (Miktar: g.Sum(s => s.Miktar), H: g.Sum(s => s.SatırTutar.Hariç), D: g.Sum(s => s.SatırTutar.Dahil)));
        // Purchase amount is quantity times the net unit price excluding VAT, e.g. 10 × 5 = 50.
        var alisOzet = veri.AlışKalemleri(filtre)
            .GroupBy(a => (a.UrunId, a.Tarih.Year, a.Tarih.Month))
            .ToDictionary(g => g.Key,
                g => (Adet: g.Sum(a => a.Miktar), Tutar: g.Sum(a => a.Miktar * a.BirimNetHariç)));
        // The union of both key sets keeps product-months that have only sales or only purchases.
        var anahtarlar = new HashSet<(int UrunId, int Yil, int Ay)>(satisOzet.Keys);
        anahtarlar.UnionWith(alisOzet.Keys);
        return anahtarlar.Select(k =>
        {
            // A missing key leaves the tuple at its default, so the absent side reports zeros: a
            // product with purchases but no sales gets Miktar 0 and KdvliTutar(0, 0).
            satisOzet.TryGetValue(k, out var s);
            alisOzet.TryGetValue(k, out var a);
            return new UrunAyOzet(k.UrunId, k.Yil, k.Ay,
                s.Miktar, new KdvliTutar(s.H, s.D),
                a.Adet, a.Tutar);
        }).OrderBy(o => o.Yil).ThenBy(o => o.Ay).ThenBy(o => o.UrunId).ToList();
    }
}
