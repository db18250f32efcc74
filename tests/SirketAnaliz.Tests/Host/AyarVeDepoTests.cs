/*
 * Checks that settings round-trip through AyarDeposu and the secret store, and that a broken
 * settings file falls back to defaults. Also checks that the secret store encrypts on write,
 * reads, deletes and returns null for a corrupt file.
 */
using SirketAnaliz.Host.Uygulama;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Host;

[Collection("Ortam")]
public class AyarVeDepoTests : GeciciKokTesti
{
    [Fact]
    public void Ayarlar_gidip_gelir_api_ortamdan_ezilir_baglanti_sifreyle_tamamlanir()
    {
        var klasör = new UygulamaKlasor();
        var depo = GizliDepoFabrika.Oluştur(klasör.Sırlar);
        var ayar = new AyarDeposu(klasör, depo);
        ayar.Güncel.Sql = new SqlAyar { Sunucu = "127.0.0.1,14330", Veritabani = "MELSANIA", Kullanici = "sa", Sifrele = false };
        ayar.Güncel.YilStratejisi = "yillik_veritabani";
        ayar.Kaydet();
        // Saving settings alone is not enough: SqlBağlantısıVar stays false until the password is
        // written to the secret store.
        Assert.False(ayar.SqlBağlantısıVar);
        ayar.SqlSifreYaz("gizli");

        // Set before the second AyarDeposu is built, which must override the stored API URL with
        // its trailing slash trimmed. GeciciKokTesti clears the variable at dispose.
        Environment.SetEnvironmentVariable("SIRKETANALIZ_API", "http://127.0.0.1:5080/");
        var yeni = new AyarDeposu(new UygulamaKlasor(), depo);
        Assert.True(yeni.SqlBağlantısıVar);
        Assert.Equal("gizli", yeni.SqlSifreOku());
        Assert.Equal(("127.0.0.1,14330", false, "yillik_veritabani"), (yeni.Güncel.Sql.Sunucu, yeni.Güncel.Sql.Sifrele, yeni.Güncel.YilStratejisi));
        Assert.Equal("http://127.0.0.1:5080", yeni.Güncel.ApiTabanUrl);
    }

    [Fact]
    public void Bozuk_ayar_dosyasi_varsayilanlara_doner()
    {
        var klasör = new UygulamaKlasor();
        File.WriteAllText(klasör.AyarDosyası, "{ bozuk");
        Assert.Equal("tek_veritabani", UygulamaAyar.Yükle(klasör.AyarDosyası).YilStratejisi);
    }

    [Fact]
    public void Gizli_depo_yazar_okur_siler_bozuk_dosyayi_yok_sayar()
    {
        var depo = GizliDepoFabrika.Oluştur(Path.Combine(_kök, "sirlar"));
        depo.Yaz("anahtar", "değer ğüş");
        Assert.Equal("değer ğüş", depo.Oku("anahtar"));
        // The plaintext UTF-8 bytes must not appear in the stored file. Overwriting it with three
        // junk bytes then makes Oku return null rather than throw.
        Assert.True(File.ReadAllBytes(Path.Combine(_kök, "sirlar", "anahtar.bin")).AsSpan().IndexOf("değer"u8) < 0);
        File.WriteAllBytes(Path.Combine(_kök, "sirlar", "anahtar.bin"), [1, 2, 3]);
        Assert.Null(depo.Oku("anahtar"));
        depo.Sil("anahtar");
        Assert.False(depo.Var("anahtar"));
    }
}
