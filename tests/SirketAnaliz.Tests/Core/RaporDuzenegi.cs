using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Host;
using SirketAnaliz.Host.Uygulama;

namespace SirketAnaliz.Tests.Core;

/// <summary>
/// Raporların ortamı: örnek Melsania verisi (<see cref="SqlDuzenek"/>) ve <see cref="EkVeri"/>;
/// başlangıcın servisleri (Program.Hizmetler) --kurulum gibi bu yer tutucuya bağlı; rapor kayıtlısı ve
/// KanonikVeriSaglayici.Olustur'un verisi sınıf başına bir kez kurulur.
/// </summary>
public sealed class RaporDuzenegi : IDisposable
{
    /// <summary>Önceki ay ve dört ay öncesi (ayın 15'i): son3 yalnız ilkini, son6 ikisini de kapsar.</summary>
    public static readonly DateTime Ay1 = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1).AddDays(14),
        Ay4 = Ay1.AddMonths(-3);

    /// <summary>
    /// Örnek veriye eklenenler: tartılı 101'in Şube'de üretim girişi (30, 1 Şub 2025); hedefi %30 olan
    /// tartılı 105 (Kuzu Pirzola): 10 kg × 200 alış (2 Nis), Merkez'de 5 kg net 1200 satış (10 Nis,
    /// mehmet), marj %20; bugüne göre Merkez'de 103 satışı: <see cref="Ay1"/> 2 adet net 20,
    /// <see cref="Ay4"/> 4 adet net 40.
    /// </summary>
    public static string EkVeri => $"""
        INSERT INTO TBL_STOK_HAREKET VALUES (4,101,2,'2025-02-01 08:00:00',87,30);
        INSERT INTO TBL_STOK_MAIN VALUES (105,'K002','Kuzu Pirzola',1,30,'E',0);
        INSERT INTO TBL_FATURA_MAIN VALUES (30,'2025-04-02 09:00:00',9,11,1,2200,200,'2025-04-02 09:00:00',NULL),
          (31,'2025-04-10 12:00:00',1,12,2,1320,120,'2025-04-10 12:00:00',NULL),
          (40,'{Ay1:yyyy-MM-dd} 12:00:00',1,11,2,22,2,'{Ay1:yyyy-MM-dd} 12:00:00',NULL),
          (41,'{Ay4:yyyy-MM-dd} 12:00:00',1,11,2,44,4,'{Ay4:yyyy-MM-dd} 12:00:00',NULL);
        INSERT INTO TBL_FATURA_DETAY VALUES (30,30,105,10,200,2200,200,0,1),(31,31,105,5,240,1320,120,0,1),
          (40,40,103,2,10,22,2,0,1),(41,41,103,4,10,44,4,0,1);
        """;

    private readonly string _kök = Directory.CreateTempSubdirectory("rapor").FullName;
    private readonly ServiceProvider _sp;
    private readonly SqlDuzenek _sql = new();
    public IKanonikVeri Veri { get; }

    public RaporDuzenegi()
    {
        _sql.Yaz("MELSANIA", EkVeri);
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", _kök);
        var s = new ServiceCollection();
        Program.Hizmetler(s);
        _sp = s.BuildServiceProvider();
        Bagla(_sp.GetRequiredService<AyarDeposu>(), _sql);
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", null);
        Veri = _sp.GetRequiredService<KanonikVeriSaglayici>().Olustur(out var hata) ?? throw new InvalidOperationException(hata);
    }

    /// <summary>--kurulum'un kaydettikleri: yer tutucunun adresi, MELSANIA, tek veritabanı, şifre.</summary>
    public static void Bagla(AyarDeposu ayar, SqlDuzenek sql)
    {
        var b = sql.Bilgi();
        ayar.Güncel.Sql = new SqlAyar { Sunucu = b.Sunucu, Veritabani = b.Veritabani, Kullanici = b.Kullanici, Sifrele = false };
        ayar.Güncel.YilStratejisi = "tek_veritabani";
        ayar.Güncel.KurulumTamam = true;
        ayar.Kaydet();
        ayar.SqlSifreYaz(SqlDuzenek.Şifre);
    }

    /// <summary>Raporu kayıtlıdan bulup parametrelerle (ad, değer çiftleri) çalıştırır.</summary>
    public RaporSonuc Calistir(string id, params (string Ad, object? Deger)[] p) =>
        _sp.GetRequiredService<RaporRegistry>().Bul(id)!.Çalıştır(Veri, p.ToDictionary(x => x.Ad, x => x.Deger)!);

    /// <summary>Tablo: ilk öğe kolon anahtarları, sonra her satırın kolon sırasıyla değerleri (" | " ile).</summary>
    public static string[] Tablo(RaporSonuc s) =>
    [
        string.Join(" | ", s.Kolonlar.Select(k => k.Anahtar)),
        .. s.Satırlar.Select(r => string.Join(" | ", s.Kolonlar.Select(k => r[k.Anahtar] is decimal d
            ? d.ToString("0.##", CultureInfo.InvariantCulture) : Convert.ToString(r[k.Anahtar], CultureInfo.InvariantCulture)))),
    ];

    /// <summary>Özet kartının değeri.</summary>
    public static string Kart(RaporSonuc s, string etiket) => s.Özet.Single(k => k.Etiket == etiket).Değer;

    public void Dispose()
    {
        _sp.Dispose();
        _sql.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_kök, true);
    }
}
