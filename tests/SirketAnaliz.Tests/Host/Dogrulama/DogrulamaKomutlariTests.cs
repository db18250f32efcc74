/*
 * Runs the --dogrula and --iptal-tani command-line modes end to end against a local SQL server
 * seeded with known rows. Each test first calls Kur, which creates the database and completes
 * --kurulum so the host has saved settings under the temp root. Some tests add SQL that skews one
 * raw total, then assert which reports turn tutarsiz or veri-yok. Per-report statuses are parsed
 * from the printed output by Durumlar and Kapılar.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SirketAnaliz.Host;
using Sunucu = SqlSunucu.Sunucu;

namespace SirketAnaliz.Tests.Host.Dogrulama;

/// <summary>
/// <c>--dogrula</c> ve <c>--iptal-tani</c>, SqlSunucu yer tutucusunda ham toplamları bilinen veriyle:
/// 2024'te satış Σ miktar 10, satır iskontosu 2, net satış 95 + 30 − iade 15 = 110, alış 30 adet / 300 ₺,
/// 3 (ürün, mağaza) çifti, 2 satılan ürün, 1 üretim (87) hareketi, FIFO brüt kâr 25; 2023'te bir satış.
/// </summary>
[Collection("Ortam")]
public class DogrulamaKomutlariTests : IDisposable
{
    /// <summary>
    /// Worked totals for 2024: sales are invoices 2 (type 2) and 3 (type 8), with quantities 3+5+2
    /// = 10 and line discounts 1.5+0.5 = 2. Net sales are (114−19)+(36−6)−(18−3) = 95+30−15 = 110.
    /// Purchase invoice 1 gives 10+20 = 30 units and (120−20)+(240−40) = 300. Invoice 5 is the only
    /// 2023 sale.
    /// </summary>
    private const string Veri = """
        INSERT INTO TBL_DEPO_MAIN VALUES (1,'Merkez','M'),(2,'Şube','M');
        INSERT INTO TBL_USER_MAIN VALUES (5,'K1','Kasa Bir'),(6,'K2','Kasa İki');
        INSERT INTO TBL_STOK_GRUP VALUES (1,'Gıda');
        INSERT INTO TBL_STOK_MAIN VALUES (100,'S100','Peynir',1,30,'H',7),(101,'S101','Zeytin',1,0,'E',15),(102,'S102','Bal',1,NULL,'H',0);
        INSERT INTO TBL_HAREKET_TIP VALUES (1,'Alış','G','H'),(2,'Satış','C','H'),(4,'Satış iadesi','G','E'),(8,'Perakende satış','C','H'),(87,'Üretim','G','H');
        INSERT INTO TBL_FATURA_MAIN VALUES (1,'2024-01-05 10:00:00',1,5,1,360,60,NULL,NULL),(2,'2024-02-10 11:00:00',1,5,2,114,19,NULL,NULL),
          (3,'2024-12-31 23:30:00',2,6,8,36,6,NULL,NULL),(4,'2024-03-01 09:00:00',1,5,4,18,3,NULL,NULL),(5,'2023-06-01 12:00:00',1,5,2,60,10,NULL,NULL);
        INSERT INTO TBL_FATURA_DETAY VALUES (1,1,100,10,10,120,20,0,1),(2,1,101,20,10,240,40,0,1),(3,2,100,3,15,54,9,1.5,1),
          (4,2,101,5,10,60,10,0,1),(5,3,100,2,15,36,6,0.5,1),(6,4,100,1,15,18,3,0,1),(7,5,100,4,12.5,60,10,0,1);
        INSERT INTO TBL_STOK_HAREKET VALUES (1,100,1,'2024-05-05 08:00:00',87,5);
        """;

    /// <summary>
    /// Each test has its own temp root holding the app-data folder (app) and the server's database
    /// files (db); Dispose deletes the whole tree.
    /// </summary>
    private readonly string _kök = Directory.CreateTempSubdirectory("dogrula").FullName;
    private readonly Sunucu _sunucu;

    public DogrulamaKomutlariTests()
    {
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", Path.Combine(_kök, "app"));
        _sunucu = new Sunucu(Path.Combine(_kök, "db"), "Gizli123");
    }

    public void Dispose()
    {
        // Pooled connections are released before the server is disposed and the folder deleted,
        // since open connections can keep the database files in use.
        SqlConnection.ClearAllPools();
        _sunucu.Dispose();
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", null);
        Directory.Delete(_kök, true);
    }

    /// <summary><paramref name="db"/>'yi şema + veri + <paramref name="ek"/> ile kurar ve <c>--kurulum</c>'u çalıştırır.</summary>
    private void Kur(string ek = "", string db = "MELSANIA")
    {
        Sunucu.VeritabaniOlustur(_sunucu.Klasör, db, Sunucu.MelsaniaŞeması() + Veri + ek);
        Assert.Equal(0, Çalıştır("--kurulum", $"--sunucu=127.0.0.1,{_sunucu.Port}", "--kullanici=sa", "--sifre=Gizli123", "--sifrele=false").Kod);
    }

    private static (int Kod, string Çıktı) Çalıştır(params string[] args) => Komut.Çalıştır(args);

    /// <summary><c>--dogrula</c> çıktısından rapor no → genel durum.</summary>
    private static Dictionary<string, string> Durumlar(string çıktı) =>
        Regex.Matches(çıktı, @"^\[(\d+)\] .*\): (\S+)\r?$", RegexOptions.Multiline).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);

    /// <summary>
    /// Returns one report's block, from the line starting with [rapor] up to the next line starting
    /// with [ or the end of text. The literal "] " after the number keeps [1] from also matching
    /// [10].
    /// </summary>
    private static string Kapılar(string çıktı, string rapor) =>
        Regex.Match(çıktı, $@"^\[{rapor}\] .*?(?=^\[|\z)", RegexOptions.Multiline | RegexOptions.Singleline).Value;

    [Fact]
    public void Tutarli_veride_capraz_kontroller_tutar_ve_kapi3_acik_kalir()
    {
        Kur();
        var (kod, çıktı) = Çalıştır("--dogrula=2024");
        Assert.Equal(0, kod);
        var beklenen = new Dictionary<string, string>
        {
            ["1"] = "mutabakat", ["2"] = "mutabakat", ["3"] = "mutabakat", ["4"] = "mutabakat", ["6"] = "veri-yeterli",
            ["7"] = "mutabakat", ["8"] = "veri-yok", ["9"] = "mutabakat", ["10"] = "mutabakat", ["11"] = "mutabakat",
            ["12"] = "mutabakat", ["13"] = "mutabakat", ["15"] = "mutabakat",
        };
        Assert.Equal(beklenen, Durumlar(çıktı));
        // Pairs a report with its raw total from the seed data. Reports 4 and 9 both show net
        // sales of 110, report 12 the purchase amount of 300, and report 15 the two products sold
        // (100 and 101).
        foreach (var (rapor, ham) in new[] { ("1", "ham 10"), ("4", "ham 110"), ("7", "ham 2"), ("9", "ham 110"), ("12", "ham 300"), ("13", "ham 3"), ("15", "ham 2") })
            Assert.Contains("= " + ham, Kapılar(çıktı, rapor));
        Assert.Contains("2 satış belgesi", Kapılar(çıktı, "6"));
        Assert.Contains("✖ Melsania kâr ekranı mutabakatı", Kapılar(çıktı, "2"));
    }

    /// <summary>
    /// Reported profit is compared with the computed 25 within 5%. 25 × 1.05 = 26.25 still gives
    /// ok, so the bound is inclusive, while 26.4 exceeds it and report 2 stays mutabakat.
    /// </summary>
    [Theory]
    [InlineData("25", "ok")]
    [InlineData("26.25", "ok")]
    [InlineData("26.4", "mutabakat")]
    public void Melsania_kari_yuzde_bes_icinde_ise_zararina_ok_olur(string kâr, string durum)
    {
        Kur();
        Assert.Equal(durum, Durumlar(Çalıştır("--dogrula=2024", "--melsania-kar=" + kâr).Çıktı)["2"]);
    }

    [Fact]
    public void Verisiz_yilda_veri_kapisi_olanlar_veri_yok_der()
    {
        Kur();
        var d = Durumlar(Çalıştır("--dogrula=2022").Çıktı);
        // 2022 has no invoices, so reports with a data gate say veri-yok, but report 6 turns
        // tutarsiz instead.
        foreach (var r in new[] { "2", "4", "8", "9", "10", "11", "12" }) Assert.Equal("veri-yok", d[r]);
        Assert.Equal("tutarsiz", d["6"]);
    }

    [Fact]
    public void Kanonik_ile_ham_ayrisinca_tutarsiz()
    {
        // Stoksuz satış ve alış satırı (adaptör atlar, ham sayar), KDV'siz başlık (adaptör 0 sayar,
        // ham SUM atlar), mağazasız ve 0 mağazalı aynı ürün (adaptör ikisini 0'da birleştirir).
        Kur("""
            INSERT INTO TBL_FATURA_DETAY VALUES (8,2,NULL,1,10,12,2,0,1),(9,1,NULL,4,10,48,8,0,1),(10,6,100,1,10,12,2,0,1);
            UPDATE TBL_FATURA_MAIN SET KDVTUTARI = NULL, DEPOID = NULL WHERE ID = 3;
            INSERT INTO TBL_FATURA_MAIN VALUES (6,'2024-07-01 10:00:00',0,6,2,12,2,NULL,NULL);
            """);
        var d = Durumlar(Çalıştır("--dogrula=2024").Çıktı);
        foreach (var r in new[] { "1", "2", "4", "9", "11", "12", "13" }) Assert.Equal("tutarsiz", d[r]);
        Assert.Equal("mutabakat", d["7"]);
        Assert.Equal("mutabakat", d["15"]);
    }

    [Fact]
    public void Onceki_yil_yoksa_karsilastirma_tutarsizliktan_once_veri_yok_der()
    {
        // Deleting invoice 5 leaves 2023 empty, while the null KDV creates a raw/canonical
        // mismatch. A veri-yok result shows the missing-year check is decided first.
        Kur("DELETE FROM TBL_FATURA_MAIN WHERE ID = 5; UPDATE TBL_FATURA_MAIN SET KDVTUTARI = NULL WHERE ID = 3;");
        Assert.Equal("veri-yok", Durumlar(Çalıştır("--dogrula=2024").Çıktı)["4"]);
    }

    [Fact]
    public void Hedef_kar_yuzdesi_yoksa_marj_yapilandirilmamis()
    {
        // Zeroing KARYUZDE for every product leaves no target margin, so report 3 says
        // yapilandirilmamis.
        Kur("UPDATE TBL_STOK_MAIN SET KARYUZDE = 0;");
        Assert.Equal("yapilandirilmamis", Durumlar(Çalıştır("--dogrula=2024").Çıktı)["3"]);
    }

    [Fact]
    public void Yillik_veritabaninda_ham_sorgular_o_yilin_veritabanina_gider()
    {
        // Kurulum en yeni yılı (MELSANIA2024) kaydeder; 2023'ün fazladan satışı yalnız MELSANIA2023'te.
        Sunucu.VeritabaniOlustur(_sunucu.Klasör, "MELSANIA2023",
            Sunucu.MelsaniaŞeması() + Veri + "INSERT INTO TBL_FATURA_MAIN VALUES (9,'2023-09-01 12:00:00',1,5,2,120,20,NULL,NULL);");
        Kur(db: "MELSANIA2024");
        var d = Durumlar(Çalıştır("--dogrula=2023").Çıktı);
        // Report 4 has no 2022 data to compare with. Report 9 agrees only when its raw queries
        // read MELSANIA2023, which includes invoice 9.
        Assert.Equal(("veri-yok", "mutabakat"), (d["4"], d["9"]));
    }

    [Fact]
    public void Iptal_tanisi_izi_yazar_gunluge_birakir_ve_iptal_kolonu_rapor_8i_acar()
    {
        Kur("""
            ALTER TABLE TBL_FATURA_MAIN ADD COLUMN IPTAL bit;
            UPDATE TBL_FATURA_MAIN SET IPTAL = CASE ID WHEN 3 THEN 1 ELSE 0 END;
            INSERT INTO TBL_HAREKET_TIP VALUES (99,'İptal faturası','C','H');
            INSERT INTO TBL_POS_SATIR_IPTAL_ACIKLAMA VALUES (1,'Yanlış okutma');
            """);
        var (kod, çıktı) = Çalıştır("--iptal-tani=2024");
        Assert.Equal(0, kod);
        // The count is the nine seeded invoice columns plus the added IPTAL. The trace must also
        // mark TBL_POS_STATUS as absent.
        foreach (var iz in new[] { "TBL_FATURA_MAIN — 10 kolon", "İptal/durum adayı kolonlar: IPTAL(bit)", "ID=99  İptal faturası",
                     "IPTAL=True", "TBL_POS_SATIR_IPTAL_ACIKLAMA: 1 satır", "ACIKLAMA=Yanlış okutma", "TBL_POS_STATUS: (tablo yok)" })
            Assert.Contains(iz, çıktı);
        Assert.Single(Directory.GetFiles(Path.Combine(_kök, "app", "gunluk"), "iptal-tani-*.log"));
        // With an IPTAL column present, report 8 becomes mutabakat, whereas the seed schema alone
        // gives veri-yok.
        Assert.Equal("mutabakat", Durumlar(Çalıştır("--dogrula=2024").Çıktı)["8"]);
    }

    [Fact]
    public void Kurulumdan_once_2_veritabani_yoksa_1_doner()
    {
        // Before --kurulum there are no saved settings, and both commands exit with 2.
        Assert.Equal(2, Çalıştır("--iptal-tani=2024").Kod);
        Assert.Equal(2, Çalıştır("--dogrula=2024").Kod);
        Kur();
        // Clearing pools lets the database file be deleted. The saved settings then point at a
        // missing database, which gives exit code 1.
        SqlConnection.ClearAllPools();
        File.Delete(Path.Combine(_sunucu.Klasör, "MELSANIA.db"));
        Assert.Equal(1, Çalıştır("--iptal-tani=2024").Kod);
        Assert.Equal(1, Çalıştır("--dogrula=2024").Kod);
    }
}
