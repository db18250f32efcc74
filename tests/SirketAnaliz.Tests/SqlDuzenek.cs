using Microsoft.Data.Sqlite;
using SirketAnaliz.Adapters.Baglanti;

namespace SirketAnaliz.Tests;

/// <summary>
/// SQL Server yer tutucusu (stubs/SqlSunucu) üzerinde örnek Melsania verisi. Her veritabanı örnek
/// veriyi adının yılında (yıl yoksa 2025) taşır. Bilinen rakamlar (2025, tek veritabanı):
/// <list type="bullet">
/// <item>Alış: 101 → 10×100 (10 Oca) + 10×120 (5 Şub); 102 → 20×50 (10 Oca); KDV hariç birim.</item>
/// <item>Satış 10 (mağaza 1, 10 Şub, kasiyer 11): 101 → 12 adet net 1560 (FIFO maliyet 1240);
///   102 → 5 adet net 200, iskonto 10 (maliyet 250: zarar 50).</item>
/// <item>Satış 11 (mağaza 2, 15 Mar, kasiyer 12): 103 → 3 adet net 30 (alışsız: maliyetsiz);
///   101 → 10 adet net 1250 (8 adet stokta: kısmi FIFO).</item>
/// <item>İade 12 (mağaza 1, 20 Mar): 102 → 1 adet net 40, dahil 48.</item>
/// <item>Stok bakiyesi: 101 → 5, 102 → 40, 104 → 12 (104 hiç satılmadı, alışı yok).</item>
/// </list>
/// </summary>
public sealed class SqlDuzenek : IDisposable
{
    public const string Şifre = "Sa.Test-2025";

    public string Klasör { get; } = Directory.CreateTempSubdirectory("sqlsunucu").FullName;
    public SqlSunucu.Sunucu Sunucu { get; }

    public SqlDuzenek() : this(["MELSANIA"]) { }

    /// <summary>Verilen adlarla, her biri örnek veriyle dolu veritabanları.</summary>
    public static SqlDuzenek Kur(params string[] melsaniaDbler) => new(melsaniaDbler);

    private SqlDuzenek(string[] melsaniaDbler)
    {
        foreach (var ad in melsaniaDbler)
        {
            SqlSunucu.Sunucu.VeritabaniOlustur(Klasör, ad);
            var yıl = ad.Length > 4 && int.TryParse(ad[^4..], out var y) ? y : 2025;
            Yaz(ad, ÖrnekVeri.Replace("{YIL}", yıl.ToString()));
        }
        Sunucu = new SqlSunucu.Sunucu(Klasör, Şifre);
    }

    public SqlBaglantiBilgi Bilgi(string veritabani = "MELSANIA", string şifre = Şifre) =>
        new($"127.0.0.1,{Sunucu.Port}", veritabani, "sa", şifre, Sifrele: false);

    /// <summary>Veritabanı dosyasına doğrudan (SQLite) yazar: ERP'de sonradan olan değişiklik.</summary>
    public void Yaz(string veritabani, string sql)
    {
        using var c = new SqliteConnection($"Data Source={Path.Combine(Klasör, veritabani + ".db")};Pooling=False");
        c.Open();
        using var k = c.CreateCommand();
        k.CommandText = sql;
        k.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Sunucu.Dispose();
        Directory.Delete(Klasör, true);
    }

    private const string ÖrnekVeri = """
        INSERT INTO TBL_DEPO_MAIN VALUES (1,'Merkez','M'),(2,'Şube','M'),(9,'Ana Depo','D');
        INSERT INTO TBL_USER_MAIN VALUES (11,'ayse','Ayşe K.'),(12,'mehmet',NULL);
        INSERT INTO TBL_STOK_GRUP VALUES (1,'Kasap'),(2,'Bakkal');
        INSERT INTO TBL_STOK_MAIN VALUES
          (101,'K001','Dana Kıyma',1,20,'E',5),(102,'B001','Çay',2,0,'H',40),
          (103,'B002','Şeker',2,10,'H',0),(104,'B003','Yağ',NULL,NULL,'H',12);
        INSERT INTO TBL_HAREKET_TIP VALUES (1,'Alış','G','H'),(2,'Satış','C','H'),(4,'Satış iade','G','E'),(87,'Üretim','G','H');
        INSERT INTO TBL_FATURA_MAIN VALUES
          (1,'{YIL}-01-10 09:00:00',9,11,1,2300,300,'{YIL}-01-10 09:00:00',NULL),
          (2,'{YIL}-02-05 09:00:00',9,11,1,1320,120,'{YIL}-02-05 09:00:00',NULL),
          (10,'{YIL}-02-10 12:00:00',1,11,2,1956,196,'{YIL}-02-10 12:00:00',NULL),
          (11,'{YIL}-03-15 15:00:00',2,12,2,1408,128,'{YIL}-03-15 15:00:00',NULL),
          (12,'{YIL}-03-20 10:00:00',1,11,4,48,8,'{YIL}-03-20 10:00:00',NULL);
        INSERT INTO TBL_FATURA_DETAY VALUES
          (1,1,101,10,100,1100,100,0,1),(2,1,102,20,50,1200,200,0,1),(3,2,101,10,120,1320,120,0,1),
          (10,10,101,12,130,1716,156,0,1),(11,10,102,5,40,240,40,10,1),
          (12,11,103,3,10,33,3,0,1),(13,11,101,10,125,1375,125,0,1),
          (14,12,102,1,40,48,8,0,1);
        INSERT INTO TBL_STOK_HAREKET VALUES
          (1,101,9,'{YIL}-01-10 09:00:00',1,10),(2,101,1,'{YIL}-02-10 12:00:00',2,12),
          (3,104,1,'{YIL}-01-05 08:00:00',87,12);
        """;
}
