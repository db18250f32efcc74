/*
 * Assigns each sales row a FIFO unit cost and cost source, per product. Valid purchases are
 * grouped by product in input order. As the sales are walked in order, each purchase dated on or
 * before the sale's day moves once into that product's lot queue. Sales consume lots from the
 * front, returns push a lot back onto the front, and the output holds copies of the rows in input
 * order.
 */
namespace SirketAnaliz.Core.Kanonik;

/// <summary>
/// Satış satırlarına ürün bazında FIFO ile birim maliyet ve maliyet kaynağını yazar.
/// </summary>
public static class FifoKanonik
{
    /// <summary>Satışlar ve alışlar tarih sırasıyla gelmelidir.</summary>
    public static System.Collections.Generic.List<SatisSatiri> Hesapla(
        System.Collections.Generic.IReadOnlyList<SatisSatiri> hamSatislar,
        System.Collections.Generic.IReadOnlyList<AlisKalem> alislar)
    {
        // Geçerli alışları ürüne göre grupla.
        var alışParti = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<AlisKalem>>();
        foreach (var a in alislar)
        {
            // Purchases with a non-positive quantity or price are dropped here, so a product with
            // only such purchases never gets a pool and its sales end up with source Yok.
            if (a.Miktar <= 0 || a.BirimNetHariç <= 0) continue;
            if (!alışParti.TryGetValue(a.UrunId, out var l)) alışParti[a.UrunId] = l = new();
            l.Add(a);
        }

        var alışİlerlemesi = new System.Collections.Generic.Dictionary<int, int>(); // havuza alınmış alış sayısı
        var partiHavuzu = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.LinkedList<Parti>>();
        var çıktı = new System.Collections.Generic.List<SatisSatiri>(hamSatislar.Count);

        foreach (var satir in hamSatislar)
        {
            int uid = satir.UrunId;
            // A row counts as a return either by its document type or by a negative quantity; from
            // here on only the absolute quantity is used.
            bool iade = satir.BelgeTipi == BelgeTipi.Satışİadesi || satir.Miktar < 0;

            if (alışParti.TryGetValue(uid, out var alisListe))
            {
                if (!partiHavuzu.TryGetValue(uid, out var havuz)) partiHavuzu[uid] = havuz = new();
                int sıra = alışİlerlemesi.GetValueOrDefault(uid);
                // The per-product cursor persists across sales, so each purchase enters the pool
                // at most once. Because only dates are compared, a purchase from the same day as
                // the sale is already available to it.
                while (sıra < alisListe.Count && alisListe[sıra].Tarih.Date <= satir.Tarih.Date)
                {
                    var a = alisListe[sıra];
                    if (a.Miktar > 0) havuz.AddLast(new Parti { Kalan = a.Miktar, BirimNet = a.BirimNetHariç });
                    sıra++;
                }
                alışİlerlemesi[uid] = sıra;
            }

            partiHavuzu.TryGetValue(uid, out var kalanlar);

            decimal miktarAbs = System.Math.Abs(satir.Miktar);
            decimal maliyet;
            MaliyetKaynak kaynak;

            if (iade)
            {
                // A zero-quantity return, or one arriving before any lot exists for the product,
                // gets cost 0 and source Yok and adds nothing to the pool.
                if (kalanlar != null && kalanlar.Count > 0 && miktarAbs > 0)
                {
                    // İadeyi sıradaki partinin fiyatıyla havuzun başına geri koy.
                    var fiyat = kalanlar.First!.Value.BirimNet;
                    kalanlar.AddFirst(new Parti { Kalan = miktarAbs, BirimNet = fiyat });
                    maliyet = fiyat;
                    kaynak = MaliyetKaynak.Fifo;
                }
                else
                {
                    maliyet = 0;
                    kaynak = MaliyetKaynak.Yok;
                }
            }
            else
            {
                if (kalanlar == null || kalanlar.Count == 0 || miktarAbs <= 0)
                {
                    maliyet = 0; kaynak = MaliyetKaynak.Yok;
                }
                else
                {
                    // Example: with lots 4@10 then 6@12, a sale of 5 takes 4×10 + 1×12 = 52,
                    // giving a cost of 10.4; the first lot is removed and the second is left at 5.
                    decimal kalan = miktarAbs, toplam = 0, tüketilen = 0;
                    while (kalan > 0 && kalanlar.Count > 0)
                    {
                        var p = kalanlar.First!.Value;
                        decimal al = System.Math.Min(kalan, p.Kalan);
                        toplam += al * p.BirimNet;
                        tüketilen += al;
                        kalan -= al;
                        if (al >= p.Kalan) kalanlar.RemoveFirst();
                        else p.Kalan -= al;
                    }
                    if (kalan > 0)
                    {
                        // Example: a single lot of 10@5 against a sale of 15 gives 50 / 15 ≈ 3.33
                        // with source KismiFifo.
                        maliyet = toplam / miktarAbs; // karşılanamayan kısım maliyetsiz kalır
                        // Yok means no units were covered at all; KismiFifo means partial
                        // coverage.
                        kaynak = tüketilen > 0 ? MaliyetKaynak.KismiFifo : MaliyetKaynak.Yok;
                    }
                    else
                    {
                        maliyet = toplam / miktarAbs; kaynak = MaliyetKaynak.Fifo;
                    }
                }
            }

            çıktı.Add(satir with { BirimMaliyet = maliyet, MaliyetKaynagi = kaynak });
        }

        return çıktı;
    }

    /// <summary>
    /// Parti is a class so that lowering Kalan on the node's value changes the lot stored in the
    /// queue itself.
    /// </summary>
    private sealed class Parti
    {
        public decimal Kalan, BirimNet;
    }
}
