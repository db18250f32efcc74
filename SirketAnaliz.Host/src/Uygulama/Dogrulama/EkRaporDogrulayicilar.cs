/*
 * Three report validators each check one yearly sales figure. The canonical engine computes the
 * figure from sale-type lines under a filter running from the year's first value to 31 December,
 * and a direct database query computes the same figure with the two values from Yıl. Tut or
 * TutSayı compares the two results into a cross-check gate. That gate, a data-sufficiency note and
 * the Kapı3Açık result are then packed into a DogrulamaSonuc with a class label.
 */
using Microsoft.Data.SqlClient;
using SirketAnaliz.Core.Kanonik;
using static SirketAnaliz.Host.Uygulama.Dogrulama.DogrulamaOrtak;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>Rapor #1: Σ satır miktarı (çapraz-kontrol) + "stokta kalma günü" analiz & bağ.</summary>
public sealed class SatisHiziDogrulayici : IRaporDogrulayici
{
    public string RaporId => "1";
    public string Ad => "Satış hızı / valör";

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g)
    {
        var (a, b) = Yıl(yıl);
        var f = new VeriFiltre(a, new DateTime(yıl, 12, 31));
        // Only lines typed Satış are summed, so return lines are left out and the figure is gross
        // quantity sold.
        decimal motor = v.SatışSatırları(f).Where(s => s.BelgeTipi == BelgeTipi.Satış).Sum(s => s.Miktar);
        decimal ham = Ham.Detay(c, HamTip.Satış, a, b).Miktar;
        var ccKapi = Tut("DB-içi çapraz-kontrol (Σ satış miktarı)", motor, ham, "adet");
        // The sufficiency gate is hard-coded as passed. Its text only records that the
        // days-in-stock figure stays an estimate until gate 3.
        var veri = new KapiSonuc(true, "veri-yeterlilik",
            "satış hızı deterministik; 'stokta kalma günü' TBL_STOK_MAIN.BAKIYE genel + birim belirsiz → Kapı 3'e kadar TAHMİNİ (sahte kesinlik yok)");
        var k3 = Kapı3Açık();
        // A failed cross-check always yields "tutarsiz". Otherwise the label is "ok" only when
        // gate 3 passed, and "mutabakat" when it did not.
        string sınıf = !ccKapi.Geçti ? "tutarsiz" : k3.Geçti ? "ok" : "mutabakat";
        return new DogrulamaSonuc(RaporId, Ad, yıl, ccKapi, veri, k3, sınıf);
    }
}

/// <summary>Rapor #15: distinct ürün kümeleri + ölü set (stok ∖ satılan) + "Bağlı TL BOŞ" analiz.</summary>
public sealed class OluStokDogrulayici : IRaporDogrulayici
{
    public string RaporId => "15";
    public string Ad => "Yavaş hareket / ölü stok";

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g)
    {
        var (a, b) = Yıl(yıl);
        var f = new VeriFiltre(a, new DateTime(yıl, 12, 31));
        // Counts distinct product ids on sale lines, so lines for products 5, 5 and 8 give 2.
        long motor = v.SatışSatırları(f).Where(s => s.BelgeTipi == BelgeTipi.Satış).Select(s => s.UrunId).Distinct().Count();
        long ham = Ham.DistinctSatılanÜrün(c, a, b);
        // This check compares whole counts with TutSayı rather than amounts with Tut, and it
        // passes an empty label.
        var ccKapi = TutSayı("", motor, ham);
        var veri = new KapiSonuc(true, "veri-yeterlilik",
            "ölü = stok kümesi − satılan küme (deterministik). 'Bağlı TL' iddia EDİLMEZ — TBL_STOK_MAIN.BAKIYE birimi Kapı 3'te doğrulanır");
        var k3 = Kapı3Açık();
        string sınıf = !ccKapi.Geçti ? "tutarsiz" : k3.Geçti ? "ok" : "mutabakat";
        return new DogrulamaSonuc(RaporId, Ad, yıl, ccKapi, veri, k3, sınıf);
    }
}

/// <summary>Rapor #7 iskonto: Σ satır iskontosu (tutarlı) + VERI-YETERSIZLIGI bulgu (uydurma yok).</summary>
public sealed class IskontoDogrulayici : IRaporDogrulayici
{
    public string RaporId => "7";
    public string Ad => "İskonto raporu";

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g)
    {
        var (a, b) = Yıl(yıl);
        var f = new VeriFiltre(a, new DateTime(yıl, 12, 31));
        decimal motor = v.SatışSatırları(f).Where(s => s.BelgeTipi == BelgeTipi.Satış).Sum(s => s.İndirimTutar);
        decimal ham = Ham.Detay(c, HamTip.Satış, a, b).Iskonto;
        var ccKapi = Tut("DB-içi çapraz-kontrol (Σ satır iskontosu)", motor, ham, "₺");
        var veri = new KapiSonuc(true, "veri-yeterlilik",
            ham < 1m ? $"satır iskontosu ≈ ₺{ham:N2} — GERÇEK bulgu (uydurma yok)" : $"satır iskontosu ₺{ham:N2}");
        var k3 = Kapı3Açık();
        string sınıf = !ccKapi.Geçti ? "tutarsiz" : k3.Geçti ? "ok" : "mutabakat";
        return new DogrulamaSonuc(RaporId, Ad, yıl, ccKapi, veri, k3, sınıf);
    }
}
