/*
 * Tests the connection check and database discovery against the local SqlDuzenek fixture. A good
 * login reports the database and a one-line server version, and a wrong password or database
 * returns the server's own message. Discovery on master suggests a single-database or a yearly
 * strategy from the database names. An unreachable server gives a failed result with an empty
 * list.
 */
using SirketAnaliz.Adapters.Baglanti;

namespace SirketAnaliz.Tests.Adapters;

public class BaglantiTests
{
    [Fact]
    public async Task Baglanti_testi_veritabanini_ve_surumun_ilk_satirini_verir_hatalari_sunucunun_mesajiyla_bildirir()
    {
        using var sql = new SqlDuzenek();
        var iyi = await SqlBaglanti.TestEt(sql.Bilgi());
        Assert.True(iyi.Başarılı);
        Assert.Equal("Bağlantı başarılı. Veritabanı: MELSANIA", iyi.Mesaj);
        Assert.StartsWith("Microsoft SQL Server", iyi.SunucuSürümü);
        // The version text has no newline, so the check keeps only its first line.
        Assert.DoesNotContain('\n', iyi.SunucuSürümü!);

        // The named argument changes only the password, so the failure comes from the login
        // itself.
        var şifre = await SqlBaglanti.TestEt(sql.Bilgi(şifre: "yanlis"));
        Assert.False(şifre.Başarılı);
        Assert.StartsWith("SQL Server bağlantı hatası: ", şifre.Mesaj);
        Assert.Contains("Login failed", şifre.Mesaj);

        var db = await SqlBaglanti.TestEt(sql.Bilgi("YOK"));
        Assert.Contains("Cannot open database \"YOK\"", db.Mesaj);
    }

    [Fact]
    public async Task Tek_melsania_veritabani_onerilir_erp_olmayan_listede_kalir()
    {
        // DIGER holds only a NOTLAR table, so it is expected in the list with ErpMi false, and
        // MELSANIA is still the single suggestion.
        using var sql = SqlDuzenek.Kur("MELSANIA");
        SqlSunucu.Sunucu.VeritabaniOlustur(sql.Klasör, "DIGER", "CREATE TABLE NOTLAR (ID int);");
        var k = await BaglantiKesif.Kesfet(sql.Bilgi("master"));
        Assert.True(k.Başarılı);
        Assert.Equal(("tek_veritabani", "MELSANIA"), (k.OnerilenStrateji, k.OnerilenVeritabani));
        Assert.Equal([("DIGER", false), ("MELSANIA", true)], k.Veritabanlari.Select(v => (v.Ad, v.ErpMi)));
    }

    [Fact]
    public async Task Yil_sonekli_veritabanlari_yillik_stratejiyi_kalibi_ve_yillari_verir()
    {
        using var sql = SqlDuzenek.Kur("MELSANIA2025", "MELSANIA2026");
        var k = await BaglantiKesif.Kesfet(sql.Bilgi("master"));
        // Two names that differ only by a year suffix give a {YIL} pattern, and the latest year,
        // 2026, is the suggested database.
        Assert.Equal(("yillik_veritabani", "MELSANIA{YIL}", "MELSANIA2026"), (k.OnerilenStrateji, k.OnerilenKalip, k.OnerilenVeritabani));
        Assert.Equal([2025, 2026], k.YillikYillar);
    }

    [Fact]
    public async Task Ulasilamayan_sunucu_basarisiz_kesif_ve_mesaj_verir()
    {
        // Port 1 on loopback is expected to have no listener, so the database list cannot be
        // fetched.
        var k = await BaglantiKesif.Kesfet(new SqlBaglantiBilgi("127.0.0.1,1", "master", "sa", "x", Sifrele: false));
        Assert.False(k.Başarılı);
        Assert.StartsWith("Veritabanı listesi alınamadı: ", k.Mesaj);
        Assert.Empty(k.Veritabanlari);
    }
}
