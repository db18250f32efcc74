using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Adapters.Melsania;

/// <summary>
/// FIFO motoruna verilen tek bir satış ya da iade hareketi.
/// </summary>
internal sealed class FifoGirdiSatis
{
    public long BelgeId;
    public int UrunId;
    public int DepoId;
    public DateTime Tarih;
    public int HareketTipId;
    public decimal Miktar;
    public decimal BirimFiyat;
    public decimal ToplamTutar;
    public decimal KdvTutari;
    public decimal IndirimTutari;
    public decimal BirimCarpan;
}

/// <summary>
/// Ürün başına FIFO maliyet motoru.
/// **Saf** IReadOnlyList → List fonksiyon (IO yok, DB yok): alışlar satış
/// tarihine kadar ürünün kuyruğuna eklenir, satışlar en eski partiden tüketir,
/// iadeler kuyruğun önüne geri eklenir.
/// </summary>
internal static class FifoMaliyetMotoru
{
    private sealed class Parti
    {
        public decimal Kalan;
        public decimal BirimNet;
    }

    /// <param name="emitFiltre">
    /// Yalnızca çıktıya alınacak satırları belirler; süzülen satırlar da FIFO
    /// bakiyesinden düşer.
    /// <c>null</c>: bütün satırlar yayılır.</param>
    public static List<SatisSatiri> Hesapla(
        IReadOnlyList<AlisPartisi> alislar,
        IReadOnlyList<FifoGirdiSatis> satislar,
        BirimProbeSonuc birim,
        Func<SatisSatiri, bool>? emitFiltre = null)
    {
        // Alışlar tarih → AlisHarId sırasıyla gelir;
        // ürüne göre gruplayarak ürün başına FIFO bakiye deposu kurulur.
        var partiList = new Dictionary<int, List<AlisPartisi>>();
        foreach (var p in alislar)
        {
            // Purchases with non-positive quantity or net value never enter the queue.
            if (p.Miktar <= 0 || p.Net <= 0) continue;
            if (!partiList.TryGetValue(p.UrunId, out var l)) partiList[p.UrunId] = l = new();
            l.Add(p);
        }
        var partiPos = new Dictionary<int, int>();
        var fifo = new Dictionary<int, LinkedList<Parti>>();

        // Capacity is reserved only when every row will be emitted.
        var emit = new List<SatisSatiri>(emitFiltre == null ? satislar.Count : 0);
        foreach (var s in satislar)
        {
            var urunId = s.UrunId;
            var tip = HareketTipi.Çöz(s.HareketTipId);
            // İade tipindeki ya da negatif miktarlı satır iade sayılır.
            bool iade = tip == BelgeTipi.Satışİadesi || s.Miktar < 0;

            if (partiList.TryGetValue(urunId, out var partiler))
            {
                if (!fifo.TryGetValue(urunId, out var kuyruk)) fifo[urunId] = kuyruk = new();
                int p = partiPos.GetValueOrDefault(urunId);
                // Purchases are consumed into the queue only up to the sale's calendar day, and
                // the per-product cursor keeps each purchase from being queued twice. Sales must
                // therefore arrive in date order.
                while (p < partiler!.Count && partiler[p].Tarih.Date <= s.Tarih.Date)
                {
                    var al = partiler[p];
                    var m = birim.CarpanKatsayisiUygula(al.BirimCarpan);
                    var bakiye = al.Miktar * m;
                    // Purchases with a zero or negative converted quantity are skipped but still
                    // advance the cursor. Unit cost is net divided by converted quantity, e.g. net
                    // 120 over 10 × 12 = 120 units gives 1 per unit.
                    if (bakiye > 0) kuyruk.AddLast(new Parti { Kalan = bakiye, BirimNet = al.Net / bakiye });
                    p++;
                }
                partiPos[urunId] = p;
            }
            fifo.TryGetValue(urunId, out var bakiyeKutu);

            var katsayı = birim.CarpanKatsayisiUygula(s.BirimCarpan);
            var mutlakMiktar = Math.Abs(s.Miktar);
            var teslimMik = mutlakMiktar * katsayı;
            var tutar = new KdvliTutar(s.ToplamTutar - s.KdvTutari, s.ToplamTutar);

            decimal maliyetNet;
            MaliyetKaynak kaynak;
            if (iade)
            {
                // A return with no open batches, or with zero quantity, gets no cost and is marked
                // as not found.
                if (bakiyeKutu is { Count: > 0 } b && teslimMik > 0)
                {
                    // İade, en öndeki partinin birim maliyetiyle kuyruğun önüne geri eklenir.
                    var öndeki = b.First!.Value;
                    // The returned quantity takes the front batch's unit cost and is consumed
                    // first by the next sale.
                    b.AddFirst(new Parti { Kalan = teslimMik, BirimNet = öndeki.BirimNet });
                    // The return is costed per original unit: with unit cost 1.5, multiplier 12
                    // and quantity 2, cost is 1.5 × 24 / 2 = 18.
                    maliyetNet = mutlakMiktar > 0 ? öndeki.BirimNet * teslimMik / mutlakMiktar : 0;
                    kaynak = MaliyetKaynak.Fifo;
                }
                else
                {
                    maliyetNet = 0; kaynak = MaliyetKaynak.Yok;
                }
            }
            else if (bakiyeKutu is not { Count: > 0 } || teslimMik <= 0)
            {
                maliyetNet = 0; kaynak = MaliyetKaynak.Yok;
            }
            else
            {
                // FIFO: en eski partiden başlayarak tüket; bakiye negatife düşmez.
                var kalan = teslimMik;
                decimal toplamMal = 0, toplamMik = 0;
                while (kalan > 0 && bakiyeKutu.Count > 0)
                {
                    var pay = bakiyeKutu.First!.Value;
                    var tuk = Math.Min(kalan, pay.Kalan);
                    toplamMal += tuk * pay.BirimNet;
                    toplamMik += tuk;
                    kalan -= tuk;
                    // A batch is dropped only when fully used; otherwise its remainder shrinks in
                    // place.
                    if (tuk >= pay.Kalan) bakiyeKutu.RemoveFirst();
                    else pay.Kalan -= tuk;
                }
                // When stock runs out, cost covers only what was consumed yet is still divided by
                // the full quantity, so it understates the unit cost.
                if (kalan > 0)
                {
                    maliyetNet = mutlakMiktar > 0 ? toplamMal / mutlakMiktar : 0;
                    // If nothing at all was consumed, the result counts as not found rather than
                    // partial.
                    kaynak = toplamMik > 0 ? MaliyetKaynak.KismiFifo : MaliyetKaynak.Yok;
                }
                else
                {
                    maliyetNet = mutlakMiktar > 0 ? toplamMal / mutlakMiktar : 0;
                    kaynak = MaliyetKaynak.Fifo;
                }
            }

            var satir = new SatisSatiri(
                s.BelgeId, urunId, s.DepoId, s.Tarih, tip, s.Miktar, s.BirimFiyat,
                tutar, maliyetNet, s.IndirimTutari, kaynak);
            // Filtered-out rows have already consumed stock, so later rows see the same balance
            // either way.
            if (emitFiltre == null || emitFiltre(satir)) emit.Add(satir);
        }
        return emit;
    }
}
