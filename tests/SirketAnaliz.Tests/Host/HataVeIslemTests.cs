/*
 * Checks how HataCevirici maps exceptions to error codes and how IslemDurumu counts nested jobs
 * and tracks its pending-update flag.
 */
using SirketAnaliz.Host.Uygulama;

namespace SirketAnaliz.Tests.Host;

public class HataVeIslemTests
{
    /// <summary>Tip adında "Sql" geçen hata: HataCevirici ERP dalını tip adından tanır.</summary>
    private sealed class SahteSqlException(string m) : Exception(m);

    /// <summary>
    /// Earlier rules win. A Login failed message that also mentions a network error gives
    /// erp-giris-reddedildi. Connection Timeout gives erp-baglanti-yok while Execution Timeout
    /// gives sorgu-zaman-asimi.
    /// </summary>
    [Theory]
    [InlineData("iptal", null, "iptal")]
    [InlineData("io", "There is not enough space on the disk.", "disk-dolu")]
    [InlineData("sql", "not enough space on the disk", "disk-dolu")]
    [InlineData("sql", "Login failed for user 'sa'. A network-related error", "erp-giris-reddedildi")]
    [InlineData("sql", "A network-related or instance-specific error occurred", "erp-baglanti-yok")]
    [InlineData("sql", "Cannot open database \"X\" requested by the login.", "erp-veritabani-yok")]
    [InlineData("sql", "Execution Timeout Expired.", "sorgu-zaman-asimi")]
    [InlineData("sql", "Connection Timeout Expired over the network", "erp-baglanti-yok")]
    [InlineData("sql", "Invalid column name 'X'.", "erp-hata")]
    [InlineData("timeout", "The operation has timed out.", "zaman-asimi")]
    [InlineData("genel", "Object reference not set", "bilinmeyen")]
    public void Kurallar_sirayla_ilk_eslesen_kazanir(string tür, string? mesaj, string kod)
    {
        Exception e = tür switch
        {
            "iptal" => new OperationCanceledException(),
            "io" => new IOException(mesaj),
            "sql" => new SahteSqlException(mesaj!),
            "timeout" => new TimeoutException(mesaj),
            _ => new InvalidOperationException(mesaj),
        };
        var zarf = HataCevirici.Cevir(e);
        Assert.Equal(kod, zarf.Kod);
        // Metin must yield the same text as the envelope's Mesaj.
        Assert.Equal(zarf.Mesaj, HataCevirici.Metin(e));
    }

    [Fact]
    public void Ayni_turden_ic_ice_isler_ikisi_bitene_kadar_aktif_kalir_cift_kapatma_saymaz()
    {
        var d = new IslemDurumu();
        var a = d.SnapshotBaslat();
        var b = d.SnapshotBaslat();
        a.Dispose();
        // Disposing the same handle twice counts once, so the second snapshot job keeps
        // SnapshotAktif true until b is disposed.
        a.Dispose();
        Assert.True(d.SnapshotAktif);
        Assert.Equal(["Snapshot alımı"], d.AktifIsAdlari());
        b.Dispose();
        Assert.False(d.AktifIsVar);

        d.GuncellemeBekliyorIsaretle(TimeSpan.FromMinutes(5));
        Assert.True(d.GuncellemeBekliyor);
        // Marking again with a zero duration clears the flag set for five minutes.
        d.GuncellemeBekliyorIsaretle(TimeSpan.Zero);
        Assert.False(d.GuncellemeBekliyor);
    }
}
