/*
 * Exports saved reports to PDF and Excel and reads the files back to check layout and text. The
 * constructor points SIRKETANALIZ_APPDATA at a temporary folder, builds the program's services,
 * and saves SQL settings and a password for the shared SQL fixture. Çalıştır then builds canonical
 * data from that source and runs a report over the full year. PDF text is read back with PdfPig
 * word extraction and Excel cells with ClosedXML.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Host;
using SirketAnaliz.Host.Disari;
using SirketAnaliz.Host.Uygulama;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace SirketAnaliz.Tests.Host;

/// <summary>
/// Rapor dışa aktarımı: başlangıcın servisleri SQL yer tutucusuna kurulur, kayıtlı rapor
/// (14 Toplam ciro, 2 Zararına satılan) örnek veride çalışır, PDF'in metni ve Excel'in hücreleri geri okunur.
/// </summary>
[Collection("Ortam")]
public sealed class RaporDisariTests : IClassFixture<SqlDuzenek>, IDisposable
{
    /// <summary>
    /// Passed to both exporters, and expected word for word on the PDF page and in the sheet's
    /// second row.
    /// </summary>
    private const string Kapsam = "01.01.2025 – 31.12.2025 · Tüm mağazalar";
    private readonly string _klasör = Directory.CreateTempSubdirectory("sa-disari-").FullName;
    private readonly ServiceProvider _sp;

    // Program.Main gibi: QuestPDF ayarları bir kez, başta.
    static RaporDisariTests() => Program.PdfAyarla();

    public RaporDisariTests(SqlDuzenek sql)
    {
        // Set before the services are built, and cleared again in Dispose.
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", _klasör);
        var s = new ServiceCollection();
        Program.Hizmetler(s);
        _sp = s.BuildServiceProvider();
        var ayar = _sp.GetRequiredService<AyarDeposu>();
        var b = sql.Bilgi();
        // Encryption is off for the local server, and the password is stored separately through
        // SqlSifreYaz after the settings are saved.
        ayar.Güncel.Sql = new SqlAyar { Sunucu = b.Sunucu, Veritabani = b.Veritabani, Kullanici = b.Kullanici, Sifrele = false };
        ayar.Güncel.KurulumTamam = true;
        ayar.Kaydet();
        ayar.SqlSifreYaz(SqlDuzenek.Şifre);
    }

    public void Dispose()
    {
        _sp.Dispose();
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", null);
        Directory.Delete(_klasör, true);
    }

    private (RaporMetadata Meta, RaporSonuc Sonuç, string Kaynak) Çalıştır(string id)
    {
        var sağlayıcı = _sp.GetRequiredService<KanonikVeriSaglayici>();
        var rapor = _sp.GetRequiredService<RaporRegistry>().Bul(id)!;
        // Olustur reports failure through its out parameter; the error must be null before the
        // report runs.
        var veri = sağlayıcı.Olustur(out var hata);
        Assert.Null(hata);
        // The report takes its dates as strings under "bas" and "bit". Kaynak is the source name
        // expected in the PDF footer and on the Bilgi sheet.
        return (rapor.Metadata, rapor.Çalıştır(veri, new Dictionary<string, object?> { ["bas"] = "2025-01-01", ["bit"] = "2025-12-31" }), sağlayıcı.Kaynak);
    }

    /// <summary>
    /// Words are joined with single spaces, so expected phrases are written with single spaces
    /// between words.
    /// </summary>
    private static string Metin(Page sayfa) => string.Join(" ", sayfa.GetWords().Select(w => w.Text));

    [Fact]
    public void Pdf_yatay_A4_ad_kapsam_ozet_kartlar_tablo_kaynak_tarih_ve_sayfa_altbilgisi_tasir()
    {
        var (meta, sonuç, kaynak) = Çalıştır("14");
        using var pdf = PdfDocument.Open(RaporDisari.Pdf(meta, sonuç, Kapsam, kaynak, deneme: false));
        var sayfa = pdf.GetPage(1);
        // 842 by 595 points is A4 in landscape, and the report fits on one page.
        Assert.Equal((1, 842d, 595d), (pdf.NumberOfPages, Math.Round(sayfa.Width), Math.Round(sayfa.Height)));
        var metin = Metin(sayfa);
        // 3040 sales less 40 returns gives 3000 net. Per store, Merkez is 1760 − 40 = 1720.
        foreach (var beklenen in new[] { "Toplam ciro", Kapsam, meta.Özet, "Net ciro Satış cirosu İade (düşülen) Satış belgesi Tutar 3.000,00 ₺ 3.040,00 ₺ 40,00 ₺ 2 KDV hariç",
                     "Mağaza Satış İade (−) NET CİRO Belge", "Merkez 1.760,00 ₺ 40,00 ₺ 1.720,00 ₺ 1", "Şube 1.280,00 ₺",
                     $"Şirket Analiz · Melsania · {DateTime.Now:dd.MM.yyyy}", "Sayfa 1 / 1" })
            Assert.Contains(beklenen, metin);
        Assert.DoesNotContain("DENEME", metin);
    }

    [Fact]
    public void Pdf_2000_satirdan_sonrasini_notla_keser_sayfalara_akar_denemede_her_sayfaya_DENEME_basar()
    {
        var (meta, sonuç, kaynak) = Çalıştır("14");
        // 2500 generated rows replace the result's rows through a with-expression, while the rest
        // of the result stays the same.
        var satırlar = Enumerable.Range(1, 2500).Select(i => RaporYardimci.Satir(("magaza", $"M{i}"), ("net", i))).ToList();
        using var pdf = PdfDocument.Open(RaporDisari.Pdf(meta, sonuç with { Satırlar = satırlar }, Kapsam, kaynak, deneme: true));
        var sayfalar = pdf.GetPages().Select(Metin).ToList();
        Assert.True(sayfalar.Count > 1);
        // Every page's footer is numbered against the total page count.
        Assert.All(sayfalar.Select((m, i) => (m, i)), x => Assert.Contains($"Sayfa {x.i + 1} / {sayfalar.Count}", x.m));
        Assert.All(sayfalar, m => Assert.Contains("DENEME", m));
        var hepsi = string.Join(" ", sayfalar);
        // Row 2000 is the last one printed, row 2001 onward is cut, and the last page carries the
        // note giving 2000 of 2500.
        Assert.Contains("M2000 2000", hepsi);
        Assert.DoesNotContain("M2001", hepsi);
        Assert.Contains($"İlk {2000:N0} satır gösterildi (toplam {2500:N0}). Tümü Excel'de.", sayfalar[^1]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Excel_rapor_sayfasi_baslik_kapsam_deneme_satiri_kartlar_filtreli_tablo_bilgi_sayfasi_kaynak_ve_tarih(bool deneme)
    {
        var (meta, sonuç, kaynak) = Çalıştır("2");
        using var wb = new XLWorkbook(new MemoryStream(RaporDisari.Excel(meta, sonuç, Kapsam, kaynak, deneme)));
        var ws = wb.Worksheet("Rapor");
        string H(int r, int c) => ws.Cell(r, c).GetString();
        // With deneme the banner takes row 3, so every later row moves down by d.
        var d = deneme ? 1 : 0;   // deneme satırı kapsamın altına girer, sonrası bir satır kayar
        Assert.Equal(("Zararına satılan ürünler", Kapsam, deneme ? "DENEME SÜRÜMÜ — yalnızca değerlendirme amaçlı" : ""), (H(1, 1), H(2, 1), H(3, 1)));
        // Summary cards have the label in column 1 and the value in column 2, on rows 4 and 6
        // without the banner.
        Assert.Equal(("Toplam zarar", "50,00 ₺", "Maliyetsiz ürün", "2"), (H(4 + d, 1), H(4 + d, 2), H(6 + d, 1), H(6 + d, 2)));
        Assert.Equal(["Stok Kodu", "Ürün", "Grup", "Miktar", "Satış Tutarı", "Maliyet", "ZARAR"], Enumerable.Range(1, 7).Select(c => H(9 + d, c)));
        Assert.Equal(("B001", "Çay", "Bakkal", 50m), (H(10 + d, 1), H(10 + d, 2), H(10 + d, 3), Parametre.Sayı(H(10 + d, 7))));
        // The filter spans the header row and the single data row, columns A to G: A9:G10 without
        // the banner, A10:G11 with it.
        Assert.Equal($"A{9 + d}:G{10 + d}", ws.AutoFilter.Range.RangeAddress.ToStringRelative());
        var bilgi = wb.Worksheet("Bilgi");
        Assert.Equal(("Kaynak", "Melsania", "Üretildi"), (bilgi.Cell(1, 1).GetString(), bilgi.Cell(1, 2).GetString(), bilgi.Cell(2, 1).GetString()));
        // The Bilgi sheet's second row holds the creation time, which starts with today's date and
        // a space.
        Assert.StartsWith($"{DateTime.Now:dd.MM.yyyy} ", bilgi.Cell(2, 2).GetString());
    }
}
