/*
 * Runs a read-only diagnostic for one year against the SQL database named in the saved settings,
 * looking for any trace of cancelled or invalid sales invoices. It picks candidate columns in
 * TBL_FATURA_MAIN by name, scans TBL_HAREKET_TIP rows for cancel-like descriptions, then groups
 * that year's sales invoices by each candidate column. It also lists tables whose names contain
 * IPTAL or POS, inspects five fixed POS tables, and samples the POS cancel-explanation table. Each
 * line goes to both the console and a buffer, which is saved as a timestamped log at the end. The
 * method returns 2 when no connection is configured, 1 on an error before the summary, and 0
 * otherwise.
 */
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;
using SirketAnaliz.Adapters.Baglanti;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>Satış faturalarında iptal/geçersiz belge izini arar:
/// TBL_FATURA_MAIN'de iptal bayrağı var mı, hareket tiplerinde iptal tipi
/// var mı, POS katmanında iptal tabloları neler. SALT-OKUNUR (SELECT).</summary>
public static class IptalTani
{
    /// <summary>
    /// Sales movement type IDs, pasted as text into the SQL IN (...) lists below.
    /// </summary>
    private const string Satış = "2,8,36,75";

    public static int Çalıştır(int yıl)
    {
        var sb = new System.Text.StringBuilder();
        // Every report line must go through Y so that the log file written at the end matches the
        // console output.
        void Y(string s = "") { Console.WriteLine(s); sb.AppendLine(s); }

        // Sets the culture on the current thread, so the N0/N2 counts and amounts below use
        // Turkish separators.
        System.Globalization.CultureInfo.CurrentCulture =
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        Y(); Y("══════════════════════════════════════════════════════════════");
        Y($"  İPTAL (geçersiz belge) TANISI — {yıl}  (SALT-OKUNUR)");
        Y("══════════════════════════════════════════════════════════════");

        var klasör = new UygulamaKlasor();
        IGizliDepo sırlar = GizliDepoFabrika.Oluştur(klasör.Sırlar);
        var ayarlar = new AyarDeposu(klasör, sırlar);
        // Stops before any query is run when no SQL connection is configured.
        if (!ayarlar.SqlBağlantısıVar) { Y("  ✖ Bağlantı yok."); return 2; }
        // A missing password is passed on as an empty string.
        var b = new SqlBaglantiBilgi(ayarlar.Güncel.Sql.Sunucu, ayarlar.Güncel.Sql.Veritabani,
            ayarlar.Güncel.Sql.Kullanici, ayarlar.SqlSifreOku() ?? "",
            ayarlar.Güncel.Sql.Sifrele, ayarlar.Güncel.Sql.SertifikayaGuven);
        Y($"  {b.Sunucu} · {b.Veritabani} · {yıl}");

        try
        {
            using var c = new SqlConnection(SqlBaglanti.DizeKur(b));
            c.Open();
            // Half-open range: year Y gives Y-01-01 <= BELGETARIHI < (Y+1)-01-01, so timed rows on
            // the last day of the year still fall inside it.
            var dp = new { bas = new DateTime(yıl, 1, 1), bit = new DateTime(yıl + 1, 1, 1) };

            // ── Fatura tablosunda gizli bayrak/kolonlar ────────────────
            var kolonlar = c.Query<(string Ad, string Tip)>($@"
SELECT COLUMN_NAME, DATA_TYPE
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = 'TBL_FATURA_MAIN'
ORDER BY ORDINAL_POSITION").ToList();
            Y(); Y($"  [1] TBL_FATURA_MAIN — {kolonlar.Count} kolon:");
            Y("      " + string.Join(", ", kolonlar.Select(k => k.Ad)));
            // Case-insensitive substring match on column names, so short pieces such as ACIK or
            // DURUM catch any name that contains them.
            var işaretDesen = new Regex("IPTAL|SILIN|SILINEN|AKTIF|PASIF|GECERL|ONAY|DURUM|STATU|" +
                "CANCEL|VOID|DELETED|ISDELETED|GECERSIZ|ACIK|KAPAL", RegexOptions.IgnoreCase);
            var işaretli = kolonlar.Where(k => işaretDesen.IsMatch(k.Ad)).ToList();
            // Adds the three type columns when they exist and the pattern did not already pick
            // them, taking their data type from the column list so each appears only once.
            foreach (var ek in new[] { "FATURATIPI", "FATURATURU", "POSBELGETIPI" })
                if (kolonlar.Any(k => k.Ad.Equals(ek, StringComparison.OrdinalIgnoreCase))
                    && işaretli.All(a => !a.Ad.Equals(ek, StringComparison.OrdinalIgnoreCase)))
                    işaretli.Add((ek, kolonlar.First(k => k.Ad.Equals(ek, StringComparison.OrdinalIgnoreCase)).Tip));
            Y();
            Y("      → İptal/durum adayı kolonlar: " + (işaretli.Count == 0
                ? "(YOK — TBL_FATURA_MAIN'de iptal bayrağı yok)"
                : string.Join(", ", işaretli.Select(a => $"{a.Ad}({a.Tip})"))));

            // ── Hareket tipi sözlüğünde iptal tipi var mı? ────────────
            Y(); Y("  [2] TBL_HAREKET_TIP (satış/iade dışı 'iptal' tipi var mı):");
            // Column names are read first so that adDeğer can reach the row dictionary with the
            // column's real casing.
            var htKol = c.Query<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = 'TBL_HAREKET_TIP' ORDER BY ORDINAL_POSITION").ToList();
            Y("      kolonlar: " + string.Join(", ", htKol));
            foreach (dynamic r in c.Query("SELECT * FROM TBL_HAREKET_TIP ORDER BY ID"))
            {
                IDictionary<string, object> d = r;
                // Finds the requested name case-insensitively in htKol, then reads the row with
                // that exact key. It returns the trimmed text, or "" when the column is absent or
                // the value is null.
                string adDeğer(string ad) => htKol.Any(k => k.Equals(ad, StringComparison.OrdinalIgnoreCase))
                    && d.TryGetValue(htKol.First(k => k.Equals(ad, StringComparison.OrdinalIgnoreCase)), out var v) && v != null
                    ? v.ToString()!.Trim() : "";
                var id = adDeğer("ID"); var ad = adDeğer("ACIKLAMA");
                // Falls back to TIP when ACIKLAMA is missing or empty.
                if (ad.Length == 0) ad = adDeğer("TIP");
                // Only rows whose text matches a cancel word are printed, so an empty section
                // means no such type was found.
                if (Regex.IsMatch(ad, "İPTAL|IPTAL|GEÇERS|GECERS|VOID|CANCEL", RegexOptions.IgnoreCase))
                    Y($"      ⚠️ ID={id}  {ad}  (G/C={adDeğer("GIRISCIKIS")} " +
                      $"IADE={adDeğer("IADE")})  ← İPTAL TİPİ");
            }
            Y("      (yukarıda ⚠️ yoksa: ayrı 'iptal' hareket tipi YOK)");

            // ── Adaylardaki değer dağılımı ────────────────────────────
            void Dağılım(string kol)
            {
                // The column name is pasted into the SQL inside brackets, so only letters, digits
                // and underscores are accepted; any other name is skipped without output.
                if (!Regex.IsMatch(kol, "^[A-Za-z0-9_]+$")) return;
                Y(); Y($"  [3] {kol} dağılımı ({yıl} satış HAREKETTIPID {Satış}):");
                // A failure for one column is printed, and the loop still goes on to the next
                // candidate.
                try
                {
                    // Counts the year's sales invoices and sums TOPLAMTUTAR for each distinct
                    // value of the column, most frequent first, with a 180-second timeout.
                    var satırlar = c.Query<(object? V, long Adet, decimal? Brut)>(
                        $@"SELECT m.[{kol}] AS V, COUNT_BIG(*) AS Adet,
       SUM(m.TOPLAMTUTAR) AS Brut
FROM TBL_FATURA_MAIN m
WHERE m.HAREKETTIPID IN ({Satış})
  AND m.BELGETARIHI >= @bas AND m.BELGETARIHI < @bit
GROUP BY m.[{kol}]
ORDER BY COUNT_BIG(*) DESC", dp, commandTimeout: 180).ToList();
                    // Shows at most 15 values; for example, 20 distinct values give 15 rows plus
                    // "… (+5 değer)".
                    foreach (var r in satırlar.Take(15))
                        Y($"      {kol}={r.V ?? "(null)",-14} {r.Adet,9:N0} belge  ₺{r.Brut ?? 0,18:N2}");
                    if (satırlar.Count > 15) Y($"      … (+{satırlar.Count - 15} değer)");
                }
                catch (Exception ex) { Y("      (okunamadı: " + ex.Message + ")"); }
            }
            foreach (var a in işaretli) Dağılım(a.Ad);

            // ── POS tarafı: fatura-öncesi İPTAL katmanı ───────────────
            Y(); Y("  [4] Adı iptal/pos içeren tablolar:");
            // Base tables only; the LIKE patterns match IPTAL or POS anywhere in the name.
            var tablolar = c.Query<string>(@"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_TYPE = 'BASE TABLE'
  AND (TABLE_NAME LIKE '%IPTAL%' OR TABLE_NAME LIKE '%POS%')
ORDER BY TABLE_NAME").ToList();
            Y("      " + (tablolar.Count == 0 ? "(yok)" : string.Join(", ", tablolar)));

            Y(); Y("  [5] POS katmanı (iptal fatura-öncesi burada olur):");
            foreach (var t in new[] { "TBL_POS_FIS_MAIN", "TBL_POS_FIS_DETAY",
                                       "TBL_POS_SATIR_IPTAL_ACIKLAMA", "TBL_POS_FIS_LOG", "TBL_POS_STATUS" })
            {
                // A table missing from the earlier list gets a second lookup by exact name with no
                // table-type filter. If that also finds nothing, it is reported as missing and
                // skipped.
                if (!tablolar.Any(x => x.Equals(t, StringComparison.OrdinalIgnoreCase))
                    && !c.Query<string>("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @t",
                            new { t }).Any())
                { Y("      " + t + ": (tablo yok)"); continue; }
                // Full row count; the table name comes from the fixed array above.
                var sayı = c.QuerySingle<long>($"SELECT COUNT_BIG(*) FROM {t}", commandTimeout: 180);
                var tabloKolonları = c.Query<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = @t ORDER BY ORDINAL_POSITION", new { t }).ToList();
                // Besides the cancel or status words, the pattern also picks up explanation, date
                // and receipt-number columns.
                var ilgili = tabloKolonları.Where(k => Regex.IsMatch(k, "IPTAL|STATU|DURUM|SILIN|GECERS|VOID|ACIKLAMA|TARIH|FISNO", RegexOptions.IgnoreCase)).ToList();
                Y($"      {t}: {sayı:N0} satır · {tabloKolonları.Count} kolon");
                Y("        ilgili: " + (ilgili.Count == 0 ? "—" : string.Join(", ", ilgili)));
            }
            // açıklama tablosundan birkaç örnek
            try
            {
                // An empty column list means the table is absent, and the sample is then skipped
                // silently.
                var açıklamaKolonları = c.Query<string>(@"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = 'TBL_POS_SATIR_IPTAL_ACIKLAMA'
ORDER BY ORDINAL_POSITION").ToList();
                if (açıklamaKolonları.Count > 0)
                {
                    Y(); Y("      TBL_POS_SATIR_IPTAL_ACIKLAMA örnek (ilk 10):");
                    foreach (dynamic r in c.Query("SELECT TOP 10 * FROM TBL_POS_SATIR_IPTAL_ACIKLAMA"))
                    {
                        IDictionary<string, object> d = r;
                        // Shows only the first six columns in ordinal order, with each value
                        // looked up by its exact key.
                        Y("        " + string.Join(" | ", açıklamaKolonları.Take(6).Select(k => k + "=" +
                            (d.TryGetValue(k, out var v) && v != null ? v.ToString()!.Trim() : ""))));
                    }
                }
            }
            catch (Exception ex) { Y("      (iptal açıklama okunamadı: " + ex.Message + ")"); }
        }
        catch (SqlException ex) { Y("  ✖ SQL hatası: " + ex.Message); return 1; }
        catch (Exception ex) { Y("  ✖ Hata: " + ex.Message); return 1; }

        // Reached only when the try block finished; earlier errors return 1 without writing a log.
        Y(); Y("══════════════════════════════════════════════════════════════");
        Y("  Yorum: yukarıdaki adaylarda satış belgelerinin DURUM/TİP");
        Y("  dağılımına bak — bir değer 'iptal/geçersiz' anlamına gelip");
        Y("  ciroda görünüyorsa raporlar O belgeleri YANLIŞ sayıyor");
        Y("  demektir (kural: iptal HARİÇ). Adaptör filtresine eklenir.");
        Y("══════════════════════════════════════════════════════════════");
        try
        {
            // The file name is timestamped to the minute, so a second run within the same minute
            // replaces the file. A failure while writing is ignored, and the method still returns
            // 0.
            var yol = Path.Combine(klasör.GünlükKlasör, $"iptal-tani-{DateTime.Now:yyyyMMdd-HHmm}.log");
            File.WriteAllText(yol, sb.ToString());
            Console.WriteLine("  (log: " + yol + ")");
        }
        catch { }
        return 0;
    }
}
