using Dapper;
using Microsoft.Data.SqlClient;
using SirketAnaliz.Adapters.Melsania;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>"Zararına satılan (FIFO)" doğrulayıcısı. Üç kapı üretir:
/// DB-içi deterministik invaryantlar, veri-yeterlilik / FIFO kapsamı ve
/// Melsania kâr ekranı mutabakatı.</summary>
public sealed class ZararinaDogrulayici : IRaporDogrulayici
{
    public string RaporId => "2";
    public string Ad => "Zararına satılan (FIFO)";

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri veri,
        MelsaniaGercek? gerçek)
    {
        var bas = new DateTime(yıl, 1, 1);
        var bit = new DateTime(yıl + 1, 1, 1);

        // Both sums cover the half-open range [1 Jan, next 1 Jan), so every timestamp on 31
        // December counts. Purchase lines keep only positive quantity and positive net amount,
        // which drops returns and zero lines from the ceiling used by gate (ii).
        var (satNetDb, alisNetDb) = c.QuerySingle<(decimal?, decimal?)>("""
            SELECT
              (SELECT SUM(d.TOPLAMTUTAR - d.KDVTUTARI)
               FROM TBL_FATURA_DETAY d JOIN TBL_FATURA_MAIN m ON m.ID=d.BELGEID
               WHERE m.HAREKETTIPID IN @sat
                 AND m.BELGETARIHI >= @bas AND m.BELGETARIHI < @bit) AS SatNet,
              (SELECT SUM(d.TOPLAMTUTAR - d.KDVTUTARI)
               FROM TBL_FATURA_DETAY d JOIN TBL_FATURA_MAIN m ON m.ID=d.BELGEID
               WHERE m.HAREKETTIPID IN @alis
                 AND m.BELGETARIHI >= @bas AND m.BELGETARIHI < @bit
                 AND d.MIKTAR > 0 AND (d.TOPLAMTUTAR - d.KDVTUTARI) > 0) AS AlisNet
            """, new { sat = HareketTipi.Satış, alis = HareketTipi.Alış, bas, bit }, commandTimeout: 240);
        // SUM over no rows gives NULL, so an empty year becomes 0 rather than failing the
        // comparisons below.
        decimal satNet = satNetDb.GetValueOrDefault();
        decimal alisNet = alisNetDb.GetValueOrDefault();

        // The canonical filter ends on 31 December, not on the next 1 January as the SQL does;
        // gate (i) only holds if that end date is inclusive of the whole day.
        var filtreSat = new VeriFiltre(bas, new DateTime(yıl, 12, 31), null, false);
        IReadOnlyList<SatisSatiri> tum = veri.SatışSatırları(filtreSat);
        var satış = tum.Where(s => s.BelgeTipi == BelgeTipi.Satış).ToList();
        decimal satirNet = satış.Sum(s => s.SatırTutar.Hariç);

        // (i) satış pipeline'ı DB net toplamını kuruşu kuruşuna tutmalı.
        bool satisKapi = Math.Abs(satNet - satirNet) < 0.01m;

        // (ii) FIFO maliyeti ≤ alış net
        bool fifoKapi = satış.Where(s => s.MaliyetGuvenilir)
            .Sum(s => s.MaliyetTutar) <= alisNet + 0.01m;

        // (iii) her kalem bir maliyet grubunda muhasebeleniyor
        int maliyetsiz = satış.Count(s => s.MaliyetKaynagi == MaliyetKaynak.Yok);
        // Every line is expected to fall into exactly one of reliable, partial or costless; if a
        // line falls into two groups or none, the count check below fails.
        int kismi = satış.Count(s => s.MaliyetKaynagi == MaliyetKaynak.KismiFifo);
        int guvenilir = satış.Count(s => s.MaliyetGuvenilir);
        bool kalemKapi = guvenilir + kismi + maliyetsiz == satış.Count;

        // Gate (ii) allows a 0.01 slack, so FIFO cost may exceed purchase net by at most one
        // kuruş.
        bool inv = satisKapi && fifoKapi && kalemKapi;
        string invD = inv
            ? "(i) satış pipeline kuruşu kuruşuna · (ii) FIFO maliyet ≤ alış net · (iii) kalem muhasebesi tam"
            : $"İHLAL — i:{satisKapi} ii:{fifoKapi} iii:{kalemKapi} " +
              $"(satış fark ₺{Math.Abs(satNet - satirNet):N2}; FIFO mal ₺{satış.Where(s => s.MaliyetGuvenilir).Sum(s => s.MaliyetTutar):N0} vs " +
              $"alış net ₺{alisNet:N0})";

        // SapmaYüzde is null when DB sales are zero, because a percentage of zero is undefined.
        // Example: 1000.00 against 999.50 gives 0.05.
        var invariant = new KapiSonuc(inv, "DB-içi deterministik invaryantlar", invD,
            Beklenen: satNet, Bulunan: satirNet,
            SapmaYüzde: satNet == 0 ? null : (double)(Math.Abs(satNet - satirNet) / Math.Abs(satNet)) * 100);

        // veri-yeterlilik
        int maliyetliUrun = satış.Select(s => s.UrunId).Distinct().Count();
        int maliyetliUrunGuv = satış.Where(s => s.MaliyetGuvenilir)
            .Select(s => s.UrunId).Distinct().Count();
        // With zero sales lines the share is set to 0 to avoid dividing by zero; that case is
        // reported as "veri-yok" anyway.
        double guvenYuzde = satış.Count == 0 ? 0 : 100.0 * guvenilir / satış.Count;
        bool yeterli = satış.Count > 0;
        var yeterlilik = new KapiSonuc(yeterli, "veri-yeterlilik / FIFO kapsam",
            !yeterli ? "bu DB/yılda satış satırı YOK → veri-yok"
            : $"FIFO güvenilir satır %{guvenYuzde:N1} " +
              $"({guvenilir:N0}/{satış.Count:N0}) · kısmî {kismi:N0} · " +
              $"maliyetsiz {maliyetsiz:N0} · maliyetli ürün {maliyetliUrunGuv:N0}/{maliyetliUrun:N0}. " +
              "Düşük kapsam = yıllık-DB açılış stoğu (plan A.4#7) — dürüst, rapor 'mutabakat'ta kalır.");

        // (kâr) Melsania kâr toplamı ±%5 mutabakat
        KapiSonuc mutabakat;
        // Only a supplied, non-null Melsania profit enables reconciliation; without it this gate
        // always fails, so the result is at best "mutabakat".
        if (gerçek is { Kâr: { } bKâr })
        {
            // Our profit counts only reliable-cost lines, so partial and costless lines lower it
            // compared with Melsania.
            decimal bizim = satış.Where(s => s.MaliyetGuvenilir)
                .Sum(s => s.SatırTutar.Hariç - s.MaliyetTutar);
            // sapma = |fark| / |Melsania|; Melsania kârı sıfırsa %100 sayılır
            double sapma = bKâr == 0 ? 100
                : (double)(Math.Abs(bizim - bKâr) / Math.Abs(bKâr)) * 100;
            // The bound is inclusive. Example: Melsania 10,000 and ours 10,500 gives 5.00 % and
            // passes, while 10,501 fails.
            bool geçti = sapma <= 5.0;
            mutabakat = new KapiSonuc(geçti, "Melsania kâr ekranı mutabakatı",
                geçti ? $"FIFO brüt kâr Melsania'la tuttu (sapma %{sapma:N2})"
                      : $"sapma %{sapma:N2} > %5 — kapsam mı yöntem mi ayrıştır",
                Beklenen: bKâr, Bulunan: Math.Round(bizim, 2), SapmaYüzde: sapma);
        }
        else
        {
            mutabakat = new KapiSonuc(false, "Melsania kâr ekranı mutabakatı",
                "Melsania kârı verilmedi (plan: en sonda toplu) — `--melsania-kar=` ile kapatılır");
        }

        // Order of precedence: no data first, then invariant failure, then reconciliation. So an
        // inconsistent year never reports "mutabakat".
        string sınıf = yeterli == false ? "veri-yok" : !inv ? "tutarsiz"
            : mutabakat.Geçti ? "ok" : "mutabakat";
        return new DogrulamaSonuc(RaporId, Ad, yıl, invariant, yeterlilik, mutabakat, sınıf);
    }
}
