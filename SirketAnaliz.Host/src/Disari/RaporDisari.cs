/*
 * Turns one report result into a downloadable PDF or Excel file, both built from the same
 * metadata, result, scope text, source label and trial flag. The PDF path lays out A4 landscape
 * pages with a header, summary boxes, a table capped at PdfSatırTavan rows and a footer with a
 * timestamp and page count. The Excel path writes every row as text on a "Rapor" sheet and adds a
 * "Bilgi" sheet. Each method returns the finished file as a byte array and keeps no state between
 * calls.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Host.Disari;

/// <summary>
/// Rapor sonucunu Excel/PDF'e çevirir. Aynı RaporMetadata üzerinden okunaklı, sayfa-bilgili, kırpmasız çıktı —
/// rapor ne ekranda kalırsa kalsın tam kimlikle indirilebilir.
/// </summary>
public static class RaporDisari
{
    // PDF'de tek tabloda kesin sığdırılacak üst sınır (uzun tablolar sayfalara akıyor; çok büyükse Excel önerilir).
    private const int PdfSatırTavan = 2000;

    // ---------- PDF ----------
    public static byte[] Pdf(RaporMetadata meta, RaporSonuc s, string kapsam, string kaynak, bool deneme)
    {
        // Only this capped list reaches the table; for example, 2500 rows give the first 2000
        // here, while the note further down still reports the full count of 2500.
        IReadOnlyList<IReadOnlyDictionary<string, object>> satırlar = s.Satırlar.Count <= PdfSatırTavan ? s.Satırlar : s.Satırlar.Take(PdfSatırTavan).ToList();
        // Local time, taken once so every page footer shows the same stamp.
        var tarih = DateTime.Now.ToString("dd.MM.yyyy HH:mm");

        var doc = Document.Create(c =>
        {
            c.Page(p =>
            {
                p.Size(PageSizes.A4.Landscape());
                p.Margin(28);
                p.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI", "Helvetica", "Arial", "DejaVu Sans"));

                p.Header().Column(h =>
                {
                    h.Item().Text(meta.Ad).FontSize(16).SemiBold();
                    h.Item().Text(kapsam ?? "").FontSize(9).FontColor(Colors.Grey.Darken1);
                    if (!string.IsNullOrWhiteSpace(meta.Özet))
                        h.Item().PaddingTop(2).Text(meta.Özet).FontSize(8).FontColor(Colors.Grey.Medium);
                });

                p.Content().PaddingVertical(10).Column(col =>
                {
                    // Summary boxes share the row equally, and the row is omitted entirely when
                    // there is no summary.
                    if (s.Özet.Count > 0)
                    {
                        col.Item().PaddingBottom(10).Row(r =>
                        {
                            foreach (var o in s.Özet)
                                r.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(7).Column(k =>
                                {
                                    k.Item().Text(o.Etiket).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                                    // Only the emphasis value "hata" turns a summary value red;
                                    // any other value stays black.
                                    k.Item().Text(o.Değer).FontSize(12).SemiBold()
                                        .FontColor(o.Vurgu == "hata" ? Colors.Red.Darken1 : Colors.Black);
                                });
                        });
                    }

                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(cd =>
                        {
                            foreach (var k in s.Kolonlar)
                                cd.RelativeColumn(k.Tip is KolonTipi.Sayı or KolonTipi.Para ? 1.1f : 1.6f);
                        });
                        // The table header is repeated at the top of each page the table flows
                        // onto.
                        t.Header(hd =>
                        {
                            foreach (var k in s.Kolonlar)
                                hd.Cell().Background(Colors.Grey.Lighten3).Padding(5)
                                    .Text(k.Başlık).SemiBold().FontSize(8.5f);
                        });
                        foreach (var row in satırlar)
                        {
                            foreach (var k in s.Kolonlar)
                            {
                                // A missing key or a null value becomes an empty cell, so every
                                // row still adds exactly one cell per column and the table's
                                // row-by-row cell placement stays aligned.
                                var deger = row.TryGetValue(k.Anahtar, out var v) ? v?.ToString() ?? "" : "";
                                var hücre = t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                    .Padding(4).Text(deger).FontSize(8);
                                if (k.SağaYasla) hücre.AlignRight();
                                // Cells under the "zarar" key are highlighted in red bold
                                // regardless of their value.
                                if (k.Anahtar == "zarar")
                                    hücre.FontColor(Colors.Red.Darken1).SemiBold();
                            }
                        }
                    });

                    if (s.Satırlar.Count > PdfSatırTavan)
                        col.Item().PaddingTop(6).Text(
                            $"İlk {PdfSatırTavan:N0} satır gösterildi (toplam {s.Satırlar.Count:N0}). Tümü Excel'de.")
                            .FontSize(7.5f).FontColor(Colors.Grey.Medium);
                });

                p.Footer().Row(f =>
                {
                    f.RelativeItem().Text("Şirket Analiz · " + kaynak + " · " + tarih).FontSize(7.5f).FontColor(Colors.Grey.Medium);
                    f.ConstantItem(90).AlignRight().Text(t =>
                    {
                        t.Span("Sayfa ").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                        // The page number and the total are filled in at render time, once the
                        // page count is known.
                        t.CurrentPageNumber().FontSize(7.5f).FontColor(Colors.Grey.Medium);
                        t.Span(" / ").FontSize(7.5f).FontColor(Colors.Grey.Medium);
                        t.TotalPages().FontSize(7.5f).FontColor(Colors.Grey.Medium);
                    });
                });

                // The trial mark is drawn over the content on every page, not beside it.
                if (deneme)
                    p.Foreground().AlignCenter().AlignMiddle().Text("DENEME")
                        .FontSize(110).Bold().FontColor(Colors.Red.Lighten4);
            });
        });

        return doc.GeneratePdf();
    }

    // ---------- Excel ----------
    public static byte[] Excel(RaporMetadata meta, RaporSonuc s, string kapsam, string kaynak, bool deneme)
    {
        // Disposed on return, after the workbook has been saved to the stream below.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Rapor");

        // r always holds the next free row; each block below advances it as it writes.
        var r = 1;
        ws.Cell(r, 1).Value = meta.Ad; ws.Cell(r, 1).Style.Font.Bold = true; ws.Cell(r, 1).Style.Font.FontSize = 15; r++;
        ws.Cell(r++, 1).Value = kapsam;
        // In trial mode this extra line shifts everything below it down by one row.
        if (deneme) { ws.Cell(r, 1).Value = "DENEME SÜRÜMÜ — yalnızca değerlendirme amaçlı"; ws.Cell(r, 1).Style.Font.FontColor = XLColor.Red; r++; }
        r++;

        foreach (var o in s.Özet)
        {
            ws.Cell(r, 1).Value = o.Etiket; ws.Cell(r, 1).Style.Font.Bold = true;
            // The value is written as text, so Excel will not treat it as a number in formulas.
            ws.Cell(r, 2).Value = o.Değer;                                  // sayı metni
            r++;
        }
        r++;

        var başlıkSatırı = r;
        for (var k = 0; k < s.Kolonlar.Count; k++)
        {
            var c = ws.Cell(r, k + 1);
            c.Value = s.Kolonlar[k].Başlık;
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.LightGray;
        }
        // r now points at the first data row. After the loop, r - 1 is the last data row, which
        // bounds the autofilter range; Math.Max falls back to the header row alone when there are
        // no rows.
        r++;

        foreach (var row in s.Satırlar)
        {
            for (var k = 0; k < s.Kolonlar.Count; k++)
            {
                var anahtar = s.Kolonlar[k].Anahtar;
                var hücre = ws.Cell(r, k + 1);
                var deger = row.TryGetValue(anahtar, out var v) ? v?.ToString() ?? "" : "";
                // Every value is stored as text, so no date or number is reformatted or truncated.
                hücre.Value = deger;                                        // tarih/sayı metin — okunur, kırpılmaz
            }
            r++;
        }

        // Filtrelenebilir başlık + otomatik sütun genişliği
        ws.Range(başlıkSatırı, 1, Math.Max(başlıkSatırı, r - 1), s.Kolonlar.Count).SetAutoFilter();
        // Fitting column widths to content is skipped above 5000 rows; larger sheets use a fixed
        // width of 22 for the report columns.
        if (s.Satırlar.Count <= 5000)
            ws.Columns().AdjustToContents();
        else
            ws.Columns(1, s.Kolonlar.Count).Width = 22;                     // büyük dosyada hızlı, sabit genişlik

        // Bilgi sekmesi: dosya kendi kimliğini taşır
        var bilgiSayfasi = wb.AddWorksheet("Bilgi");
        // A null source is written as an empty string.
        bilgiSayfasi.Cell(1, 1).Value = "Kaynak"; bilgiSayfasi.Cell(1, 2).Value = kaynak ?? "";
        bilgiSayfasi.Cell(2, 1).Value = "Üretildi"; bilgiSayfasi.Cell(2, 2).Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        bilgiSayfasi.Cell(3, 1).Value = "Üreten"; bilgiSayfasi.Cell(3, 2).Value = "Şirket Analiz";

        // The bytes are copied out of the stream before both the stream and the workbook are
        // disposed.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }
}
