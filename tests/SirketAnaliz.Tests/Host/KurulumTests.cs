/*
 * Runs the --kurulum command against a local SQL server and checks what setup saves and what the
 * data provider then serves. With two yearly databases, setup picks the newest one, snapshots the
 * current year and queues the previous year. The provider then answers both years even after the
 * server stops. A wrong password must leave neither settings nor secrets behind.
 */
using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Host;
using SirketAnaliz.Host.Uygulama;

namespace SirketAnaliz.Tests.Host;

[Collection("Ortam")]
public class KurulumTests : GeciciKokTesti
{
    private static (int Kod, string Çıktı) Kurulum(SqlDuzenek sql, string şifre) =>
        Komut.Çalıştır("--kurulum", $"--sunucu=127.0.0.1,{sql.Sunucu.Port}", "--kullanici=sa", $"--sifre={şifre}", "--sifrele=false");

    private static KanonikVeriSaglayici Saglayici()
    {
        var s = new ServiceCollection();
        // Builds the provider from the host's own registrations, so it reads whatever --kurulum
        // wrote under the temp root.
        Program.Hizmetler(s);
        return s.BuildServiceProvider().GetRequiredService<KanonikVeriSaglayici>();
    }

    [Fact]
    public void Kurulum_kesfeder_test_eder_kaydeder_bu_yilin_snapshotini_alir_gecmis_yillari_kuyruga_koyar()
    {
        // Before setup there is no connection, so Olustur returns null with this reason text.
        Assert.Null(Saglayici().Olustur(out var neden));
        Assert.Equal("Veritabanı bağlantısı kurulmadı. Önce kurulum sihirbazını tamamlayın.", neden);

        int yıl = DateTime.Today.Year, geçen = yıl - 1;
        using var sql = SqlDuzenek.Kur($"MELSANIA{geçen}", $"MELSANIA{yıl}");
        var (kod, çıktı) = Kurulum(sql, SqlDuzenek.Şifre);
        Assert.Equal(0, kod);
        Assert.Contains($"Bağlantı başarılı. Veritabanı: MELSANIA{yıl}", çıktı);
        Assert.Contains($"Snapshot alındı ({yıl}).", çıktı);
        var ayar = UygulamaAyar.Yükle(Path.Combine(_kök, "ayar.json"));
        // Two yearly databases make setup choose yillik_veritabani with the MELSANIA{YIL} pattern
        // and connect to the current year's database.
        Assert.Equal(($"MELSANIA{yıl}", false, "yillik_veritabani", "MELSANIA{YIL}", true),
            (ayar.Sql.Veritabani, ayar.Sql.Sifrele, ayar.YilStratejisi, ayar.YilDbKalibi, ayar.KurulumTamam));
        Assert.Single(Directory.GetFiles(Path.Combine(_kök, "snapshot"), $"*-{yıl}.db"));
        // Only last year is queued; the current year was already snapshotted during setup.
        Assert.Equal([geçen], new SnapshotKuyruk(new UygulamaKlasor()).Durum().Yillar);

        var sağlayıcı = Saglayici();
        var veri = sağlayıcı.Olustur(out _);
        Assert.Equal("Yerel snapshot · Melsania", sağlayıcı.Kaynak);
        Assert.Equal([yıl, geçen], veri.MevcutYıllar());
        var filtre = new VeriFiltre(new(geçen, 1, 1), new(geçen, 12, 31));
        Assert.Equal(3, veri.Satışlar(filtre).Count);
        var zaman = sağlayıcı.VeriZamanıUtc;
        Assert.NotNull(zaman);

        // Geçen yıl canlıdan okundu, ömrü içindeki ikinci okuma sunucuya gitmez; bu yıl snapshot'tan
        // gelir: sunucu kapalıyken de ikisi cevap verir.
        sql.Sunucu.Dispose();
        Assert.Equal(3, veri.Satışlar(filtre).Count);
        Assert.Equal(3, veri.Satışlar(new VeriFiltre(new(yıl, 1, 1), new(yıl, 12, 31))).Count);
        // Data time must not change, since neither year triggered a fresh read from the stopped
        // server.
        Assert.Equal(zaman, sağlayıcı.VeriZamanıUtc);
    }

    [Fact]
    public void Yanlis_sifre_testin_hatasini_yazar_hicbir_sey_kaydetmez()
    {
        using var sql = new SqlDuzenek();
        var (kod, çıktı) = Kurulum(sql, "yanlis");
        Assert.Equal(1, kod);
        Assert.Contains("SQL Server bağlantı hatası: Login failed", çıktı);
        // Neither the settings file nor the secrets folder exists after the connection test fails.
        Assert.False(File.Exists(Path.Combine(_kök, "ayar.json")));
        Assert.False(Directory.Exists(Path.Combine(_kök, "sirlar")));
    }
}
