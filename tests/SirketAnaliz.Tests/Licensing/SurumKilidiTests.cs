/*
 * Checks how SurumKilidi.Değerlendir turns a current version, an update record and the present
 * moment into a SurumDurumu. Each theory row builds a GuncellemeBilgi from minimum, latest and
 * recommended versions plus an optional enforcement-day offset, then compares the verdict with the
 * expected state. A separate fact covers the case where no update record exists.
 */
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Licensing;

/// <summary>SurumKilidi.Değerlendir: en az sürüm, zorunluluk tarihi, önerilen sürüm sırası.</summary>
public class SurumKilidiTests
{
    /// <summary>
    /// Fixed instant, so enforcement dates derived from it and the evaluation moment always line
    /// up.
    /// </summary>
    private static readonly DateTimeOffset Şimdi = new(2026, 6, 17, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("1.0.0", "1.1.0", "2.0.0", "", null, SurumDurumu.SertKilit)]              // en az sürümün altında
    [InlineData("1.5.0", "1.0.0", "2.0.0", "", -1, SurumDurumu.SertKilit)]                // zorunluluk geçti, son sürümün altında
    [InlineData("2.0.0", "1.0.0", "2.0.0", "2.1.0", -1, SurumDurumu.GuncellemeOnerilir)] // zorunluluk geçti ama son sürümde
    [InlineData("1.5.0", "1.0.0", "2.0.0", "", 1, SurumDurumu.Guncel)]                    // zorunluluk henüz gelmedi
    [InlineData("1.5.0", "1.0.0", "2.0.0", "1.6.0", null, SurumDurumu.GuncellemeOnerilir)]
    [InlineData("1.6.0", "1.0.0", "2.0.0", "1.6.0", null, SurumDurumu.Guncel)]
    [InlineData("sürüm-yok", "9.0.0", "9.0.0", "9.0.0", -1, SurumDurumu.Guncel)]         // okunamayan sürüm kilitlemez
    [InlineData("1.0.0", "bozuk", "2.0.0", "", null, SurumDurumu.Guncel)]
    public void Surum_kilidi_en_az_zorunlu_ve_onerilen_surume_gore_degerlendirilir(
        string mevcut, string enAz, string enSon, string önerilen, int? zorunluGün, SurumDurumu beklenen)
    {
        // A zorunluGün of -1 puts the enforcement date one day before Şimdi, so it has already
        // passed. A value of 1 puts it one day later, and null leaves no date at all.
        var bilgi = new GuncellemeBilgi("stable", Şimdi, enSon, "http://127.0.0.1:9/feed", enAz, önerilen,
            zorunluGün is { } g ? Şimdi.AddDays(g) : null);
        Assert.Equal(beklenen, SurumKilidi.Değerlendir(mevcut, bilgi, Şimdi));
    }

    [Fact]
    public void Guncelleme_bilgisi_yoksa_surum_guncel_sayilir()
        => Assert.Equal(SurumDurumu.Guncel, SurumKilidi.Değerlendir("0.1.0", null, Şimdi));
}
