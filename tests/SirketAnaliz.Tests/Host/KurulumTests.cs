using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Host;
using SirketAnaliz.Host.Uygulama;

namespace SirketAnaliz.Tests.Host;

[Collection("Ortam")]
public class KurulumTests : IDisposable
{
    private readonly string _kök = Directory.CreateTempSubdirectory("kurulum").FullName;

    public KurulumTests() => Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", _kök);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", null);
        Directory.Delete(_kök, true);
    }

    private static (int Kod, string Çıktı) Kurulum(SqlDuzenek sql, string şifre) =>
        Komut.Çalıştır("--kurulum", $"--sunucu=127.0.0.1,{sql.Sunucu.Port}", "--kullanici=sa", $"--sifre={şifre}", "--sifrele=false");

    private static KanonikVeriSaglayici Saglayici()
    {
        var s = new ServiceCollection();
        Program.Hizmetler(s);
        return s.BuildServiceProvider().GetRequiredService<KanonikVeriSaglayici>();
    }

    [Fact]
    public void Kurulum_kesfeder_test_eder_kaydeder_servis_veriyi_onbellekten_de_verir()
    {
        Assert.Null(Saglayici().Olustur(out var neden));
        Assert.Equal("Veritabanı bağlantısı kurulmadı. Önce kurulum sihirbazını tamamlayın.", neden);

        using var sql = SqlDuzenek.Kur("MELSANIA2025", "MELSANIA2026");
        var (kod, çıktı) = Kurulum(sql, SqlDuzenek.Şifre);
        Assert.Equal(0, kod);
        Assert.Contains("Bağlantı başarılı. Veritabanı: MELSANIA2026", çıktı);
        var ayar = UygulamaAyar.Yükle(Path.Combine(_kök, "ayar.json"));
        Assert.Equal(("MELSANIA2026", false, "yillik_veritabani", "MELSANIA{YIL}", true),
            (ayar.Sql.Veritabani, ayar.Sql.Sifrele, ayar.YilStratejisi, ayar.YilDbKalibi, ayar.KurulumTamam));

        var sağlayıcı = Saglayici();
        var veri = sağlayıcı.Olustur(out _);
        Assert.Equal("Melsania", sağlayıcı.Kaynak);
        Assert.Equal([2026, 2025], veri.MevcutYıllar());
        var filtre = new VeriFiltre(new(2025, 1, 1), new(2025, 12, 31));
        Assert.Equal(3, veri.Satışlar(filtre).Count);
        var zaman = sağlayıcı.VeriZamanıUtc;
        Assert.NotNull(zaman);

        // Ömrü içindeki ikinci okuma sunucuya gitmez: sunucu kapalıyken de aynı cevap gelir.
        sql.Sunucu.Dispose();
        Assert.Equal(3, veri.Satışlar(filtre).Count);
        Assert.Equal(zaman, sağlayıcı.VeriZamanıUtc);
    }

    [Fact]
    public void Yanlis_sifre_testin_hatasini_yazar_hicbir_sey_kaydetmez()
    {
        using var sql = new SqlDuzenek();
        var (kod, çıktı) = Kurulum(sql, "yanlis");
        Assert.Equal(1, kod);
        Assert.Contains("SQL Server bağlantı hatası: Login failed", çıktı);
        Assert.False(File.Exists(Path.Combine(_kök, "ayar.json")));
        Assert.False(Directory.Exists(Path.Combine(_kök, "sirlar")));
    }
}
