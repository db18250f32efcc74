/*
 * Decides whether invoice-line quantities must be multiplied by BIRIMCARPAN to reach the base
 * unit, returning a BirimProbeSonuc with a status, whether the column exists, a row tie-break
 * column, a message and the purchase multiplier distribution. Checks run in sequence and stop at
 * the first verdict: column presence from INFORMATION_SCHEMA, then the share of purchase lines
 * with a multiplier other than 1, then a per-stock comparison of purchase and sales net unit
 * prices. Any inconclusive step yields Dogrulanamadi, meaning raw quantities are used.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace SirketAnaliz.Adapters.Melsania;

/// <summary>
/// Birim-karpan probu: iki katmanlı tespit. Satır ölçümü + (≠1 ise) alış/satış net birim
/// fiyatlarından ampirik yön doğrulama. Başarısızsa ham miktar.
/// </summary>
internal static class MelsaniaBirimProbe
{
    public static BirimProbeSonuc Ölç(SqlConnection c)
    {
        // Keys are built as "TABLE.COLUMN" and upper-cased so the Contains checks below match
        // whatever casing the catalog returns.
        var kolonlar = c.Query<(string Tablo, string Ad)>("""
            SELECT TABLE_NAME AS Tablo, COLUMN_NAME AS Ad
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_NAME IN ('TBL_FATURA_DETAY','TBL_STOK_MAIN')
              AND COLUMN_NAME IN ('BIRIMCARPAN','BIRIMID','KALEMNO','ID','TARTILI')
            """, commandTimeout: 60)
            .Select(r => (r.Tablo + "." + r.Ad).ToUpperInvariant()).ToHashSet();

        var birimCarpanKolonVar = kolonlar.Contains("TBL_FATURA_DETAY.BIRIMCARPAN");
        // Satırın benzersiz kolonu: KALEMNO, yoksa ID.
        var siraTiebreakKolon = kolonlar.Contains("TBL_FATURA_DETAY.KALEMNO") ? "KALEMNO"
            : kolonlar.Contains("TBL_FATURA_DETAY.ID")      ? "ID" : null;
        // The second argument is false only on this path, and the distribution is empty because no
        // data query ran.
        if (!birimCarpanKolonVar)
            return new BirimProbeSonuc(BirimDurum.Dogrulanamadi, false, siraTiebreakKolon,
                "TBL_FATURA_DETAY.BIRIMCARPAN kolonu YOK → birim normalizasyonu yapılamaz; FIFO ham miktarla, rapor 'mutabakat'ta kalır.",
                []);

        // Katman 0a: alış satırlarında BIRIMCARPAN dağılımı.
        var dagilim = c.Query<(decimal? Carpan, long Adet)>("""
            SELECT d.BIRIMCARPAN AS Carpan, COUNT_BIG(*) AS Adet
            FROM TBL_FATURA_DETAY d
            JOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID
            WHERE m.HAREKETTIPID IN @alis AND d.MIKTAR > 0
            GROUP BY d.BIRIMCARPAN ORDER BY Adet DESC
            """, new { alis = HareketTipi.Alış }, commandTimeout: 180)
            .Select(r => (Carpan: r.Carpan ?? 0m, r.Adet)).ToList(); // SQL NULL çarpan 0m olarak taşınır
        // NULL multipliers arrive as 0m and still count toward the total.
        var toplam = dagilim.Sum(x => x.Adet);

        if (toplam == 0)
            return new BirimProbeSonuc(BirimDurum.Dogrulanamadi, true, siraTiebreakKolon,
                "alış satırı yok → birim ölçülemedi.", dagilim);

        // Lines with multiplier 0 (including NULL) are excluded alongside 1, so they dilute the
        // ratio instead of raising it.
        var birDisi = dagilim.Where(x => x.Carpan != 1m && x.Carpan != 0m).Sum(x => x.Adet);
        // Example: 10,000 purchase lines with 30 at multiplier 12 give 0.3%, below 0.5, so the
        // result is TekBirim.
        var orani = 100d * birDisi / toplam;
        if (orani < 0.5)
            return new BirimProbeSonuc(BirimDurum.TekBirim, true, siraTiebreakKolon,
                $"BIRIMCARPAN pratikte hep 1 (≠1 oran %{orani:N2}) → "
                + "normalizasyon gereksiz; ham miktar = ana birim.", dagilim);

        // Katman 0b: çarpanlı alış birim fiyatı / satış birim fiyatı oranı çarpana mı, 1'e mi yakın.
        var ampirik = c.Query<(double AlisBirim, double SatisBirim, double Carpan)>("""
            SELECT TOP 300
                   AVG(CAST(a.AlisNetBirim AS float))  AS AlisBirim,
                   AVG(CAST(s.SatisNetBirim AS float)) AS SatisBirim,
                   AVG(CAST(a.Carpan AS float))        AS Carpan
            FROM (
                SELECT d.STOKID,
                       (d.TOPLAMTUTAR - d.KDVTUTARI)/NULLIF(d.MIKTAR,0) AS AlisNetBirim,
                       d.BIRIMCARPAN AS Carpan
                FROM TBL_FATURA_DETAY d
                JOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID
                WHERE m.HAREKETTIPID IN @alis
                  AND d.MIKTAR > 0 AND (d.TOPLAMTUTAR - d.KDVTUTARI) > 0
                  AND d.BIRIMCARPAN > 1
            ) a
            JOIN (
                SELECT d.STOKID,
                       (d.TOPLAMTUTAR - d.KDVTUTARI)/NULLIF(d.MIKTAR,0) AS SatisNetBirim
                FROM TBL_FATURA_DETAY d
                JOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID
                WHERE m.HAREKETTIPID IN @satis
                  AND d.MIKTAR > 0 AND (d.TOPLAMTUTAR - d.KDVTUTARI) > 0
            ) s ON s.STOKID = a.STOKID
            GROUP BY a.STOKID
            HAVING AVG(CAST(s.SatisNetBirim AS float)) > 0
            """, new { alis = HareketTipi.Alış, satis = HareketTipi.Satış }, commandTimeout: 180).ToList();

        // Fewer than 20 stocks having both multiplied purchases and positive-priced sales is
        // treated as too little evidence.
        if (ampirik.Count < 20)
        {
            // Yön kanıtlanamadı → ham miktar.
            return new BirimProbeSonuc(BirimDurum.Dogrulanamadi, true, siraTiebreakKolon,
                $"BIRIMCARPAN≠1 oran %{orani:N2} ama yön ampirik "
                + $"doğrulanamadı (örnek {ampirik.Count} ürün < 20) → ham miktar, "
                + $"rapor 'mutabakat'.", dagilim);
        }

        int evetSay = 0, hayirSay = 0, karar;
        foreach (var (alisBirim, satisBirim, carpan) in ampirik)
        {
            if (satisBirim <= 0 || carpan <= 0) continue;
            var oran = alisBirim / satisBirim;
            // Example: multiplier 12, purchase 120, sale 10.5 gives ratio 11.43, within 25% of 12,
            // so it counts as yes. Purchase 11 and sale 10 give 1.1, far from 12 but within 0.35
            // of 1, so it counts as no. Rows matching neither are undecided.
            if (Math.Abs(oran - carpan) / carpan < 0.25) evetSay++;
            else if (Math.Abs(oran - 1) < 0.35) hayirSay++;
        }
        karar = evetSay + hayirSay;
        // If under half the sampled stocks reached either verdict, the direction is called
        // contradictory.
        if (karar < ampirik.Count * 0.5)
            return new BirimProbeSonuc(BirimDurum.Dogrulanamadi, true, siraTiebreakKolon,
                $"BIRIMCARPAN≠1 ama yön çelişkili (net karar %{100d * karar / ampirik.Count:N0}) → ham miktar, rapor 'mutabakat'.",
                dagilim);
        // Ties go to TekBirim, so the multiplier is applied only when yes votes strictly outnumber
        // no votes.
        if (hayirSay >= evetSay)
            return new BirimProbeSonuc(BirimDurum.TekBirim, true, siraTiebreakKolon,
                $"BIRIMCARPAN≠1 görünüyor ama MIKTAR zaten ANA birim "
                + $"(ampirik: {hayirSay}/{karar}) → katsayı uygulanmaz.", dagilim);

        // Dogrulandi tells callers that the base quantity is MIKTAR times BIRIMCARPAN.
        return new BirimProbeSonuc(BirimDurum.Dogrulandi, true, siraTiebreakKolon,
            $"BIRIMCARPAN≠1 oran %{orani:N2}; MIKTAR koli cinsinden "
            + $"(ampirik: {evetSay}/{karar}) → ana birim = MIKTAR×BIRIMCARPAN.", dagilim);
    }
}
