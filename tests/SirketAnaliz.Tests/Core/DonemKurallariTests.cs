/*
 * Tests how the period presets and Parametre turn request values into date ranges, VAT mode and
 * store lists. Presets cover whole past months and leave out the current month. Reversed ranges
 * are swapped, or replaced by the last three months when they are very long. The custom mode,
 * local date formats and store-id parsing are checked on mixed inputs.
 */
using System.Globalization;
using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Tests.Core;

/// <summary>Dönem ön ayarları ve Parametre.Filtre'nin aralık kuralları.</summary>
public class DonemKurallariTests
{
    [Theory]
    [InlineData("son3", 3)]
    [InlineData("6a", 6)]
    [InlineData("son12ay", 12)]
    [InlineData("tanımsız", 3)]
    public void OnAyar_icinde_bulunulan_ayi_disarida_birakir(string anahtar, int ay)
    {
        // With today 15 May 2026 the range ends 30 Apr, and for son3 it starts 1 Feb. An unknown
        // key falls back to three months.
        var bugün = new DateTime(2026, 5, 15);
        var (bas, bit) = DonemHesap.Coz(DonemHesap.Ayrıştır(anahtar), bugün)!.Value;
        Assert.Equal(new DateTime(2026, 5, 1).AddMonths(-ay), bas);
        Assert.Equal(new DateTime(2026, 4, 30), bit);
    }

    [Fact]
    public void Ters_aralik_yer_degistirir_cok_uzun_ters_aralik_uc_aya_doner()
    {
        // The reversed range is swapped into 1 Jan to 31 Mar.
        var f = Parametre.Filtre(new Dictionary<string, object?> { ["bas"] = "2026-03-31", ["bit"] = "2026-01-01" });
        Assert.Equal((new DateTime(2026, 1, 1), new DateTime(2026, 3, 31)), (f.Başlangıç, f.Bitiş));

        // Reversed and spanning years, the range becomes the last three full months before today.
        var uzun = Parametre.Filtre(new Dictionary<string, object?> { ["bas"] = "2026-03-31", ["bit"] = "2020-01-01" });
        Assert.Equal(DonemHesap.TamAylar(3, DateTime.Today), (uzun.Başlangıç, uzun.Bitiş));
    }

    [Fact]
    public void Ozel_aralik_verilen_gunleri_alir_sinirsiz_ozel_uc_ay_tek_sinir_on_ayari_ezer()
    {
        // The time part is dropped from both the string and the DateTime bounds.
        var özel = Parametre.Filtre(new Dictionary<string, object?> { ["donem"] = "ozel", ["bas"] = "2026-01-05T14:30:00", ["bit"] = new DateTime(2026, 2, 10, 9, 0, 0) });
        Assert.Equal((new DateTime(2026, 1, 5), new DateTime(2026, 2, 10)), (özel.Başlangıç, özel.Bitiş));

        // Both "ozel" and "özel" give the custom mode; with no bounds it falls back to three
        // months.
        var sınırsız = Parametre.Filtre(new Dictionary<string, object?> { ["donem"] = "özel" });
        Assert.Equal(DonemHesap.TamAylar(3, DateTime.Today), (sınırsız.Başlangıç, sınırsız.Bitiş));

        // A lone start overrides the preset's start, while the end still comes from son6.
        var tek = Parametre.Filtre(new Dictionary<string, object?> { ["donem"] = "son6", ["bas"] = "2020-03-01" });
        Assert.Equal((new DateTime(2020, 3, 1), DonemHesap.TamAylar(6, DateTime.Today).Bit), (tek.Başlangıç, tek.Bitiş));
    }

    [Fact]
    public void Yerel_kulturde_noktali_tarih_gun_ay_yil_okunur()
    {
        // The culture is restored in finally so that other tests are not run under tr-TR.
        var önceki = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new("tr-TR");
        try { Assert.Equal(new DateTime(2025, 3, 5), Parametre.Tarih("05.03.2025")); }
        finally { CultureInfo.CurrentCulture = önceki; }
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData("DAHIL", true)]
    [InlineData("1", true)]
    [InlineData("true", true)]
    [InlineData("hariç", false)]
    [InlineData(1, false)]
    [InlineData(null, false)]
    public void Kdv_yalniz_true_dahil_ve_1_ile_dahildir(object? kdv, bool dahil) =>
        Assert.Equal(dahil, Parametre.Filtre(new Dictionary<string, object?> { ["kdv"] = kdv }).KdvDahil);

    [Fact]
    public void Magaza_listesi_sayiya_cevrilebilenleri_alir_bos_ya_da_metin_tum_magazalardir()
    {
        Assert.Equal([1, 2], Parametre.Mağazalar(new List<int> { 1, 2 }));
        // "3" and 4L are read as ids, while null and "x" are skipped.
        Assert.Equal([3, 4], Parametre.Mağazalar(new object?[] { "3", 4L, null, "x" }));
        // A comma-separated string, an empty array or a list with no numbers gives null, which
        // means all stores.
        Assert.Null(Parametre.Mağazalar("1,2"));
        Assert.Null(Parametre.Mağazalar(Array.Empty<int>()));
        Assert.Null(Parametre.Mağazalar(new object[] { "x" }));
        Assert.Equal([2], Parametre.Filtre(new Dictionary<string, object?> { ["magazalar"] = new[] { 2 } }).MağazaIdleri);
    }
}
