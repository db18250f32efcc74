using SirketAnaliz.Core.Raporlama;

namespace SirketAnaliz.Tests.Core;

/// <summary>Dönem ön ayarları ve Parametre.Filtre'nin aralık kuralları.</summary>
public class DonemKurallariTests
{
    [Theory]
    [InlineData("son3", 3)]
    [InlineData("son12ay", 12)]
    [InlineData("tanımsız", 3)]
    public void OnAyar_icinde_bulunulan_ayi_disarida_birakir(string anahtar, int ay)
    {
        var bugün = new DateTime(2026, 5, 15);
        var (bas, bit) = DonemHesap.Coz(DonemHesap.Ayrıştır(anahtar), bugün)!.Value;
        Assert.Equal(new DateTime(2026, 5, 1).AddMonths(-ay), bas);
        Assert.Equal(new DateTime(2026, 4, 30), bit);
    }

    [Fact]
    public void Ters_aralik_yer_degistirir_cok_uzun_ters_aralik_uc_aya_doner()
    {
        var f = Parametre.Filtre(new Dictionary<string, object?> { ["bas"] = "2026-03-31", ["bit"] = "2026-01-01" });
        Assert.Equal((new DateTime(2026, 1, 1), new DateTime(2026, 3, 31)), (f.BaşlangıÇ, f.Bitiş));

        var uzun = Parametre.Filtre(new Dictionary<string, object?> { ["bas"] = "2026-03-31", ["bit"] = "2020-01-01" });
        Assert.Equal(DonemHesap.TamAylar(3, DateTime.Today), (uzun.BaşlangıÇ, uzun.Bitiş));
    }
}
