/*
 * Validates the comparative-period report in two steps. First, the current year's net sales from
 * the canonical engine are cross-checked against the raw database net. Second, the previous year's
 * raw sale-document count decides whether a comparison is possible at all. The cross-check gate,
 * the sufficiency gate and gate 3 are combined into one result and class label.
 */
using Microsoft.Data.SqlClient;
using SirketAnaliz.Core.Kanonik;
using static SirketAnaliz.Host.Uygulama.Dogrulama.DogrulamaOrtak;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>
/// Rapor #4: karşılaştırmalı dönem. Çapraz-kontrol = Dönem-1'in kendi
/// rakamı; karşılaştırma dönemi (yıl−1) için satış belgesi yoksa → "veri-yok".
/// </summary>
public sealed class KarsilastirmaliDonemDogrulayici : IRaporDogrulayici
{
    public string RaporId => "4";
    public string Ad => "Karşılaştırmalı dönem";

    /// <summary>
    /// Net is the excl-tax total of sales minus that of sales returns, and other document types are
    /// ignored. For example, sales of 1000 and returns of 150 give 850.
    /// </summary>
    static decimal Kanonik(IReadOnlyList<Satis> bel)
        => bel.Where(x => x.BelgeTipi == BelgeTipi.Satış).Sum(x => x.ToplamTutar.Hariç)
         - bel.Where(x => x.BelgeTipi == BelgeTipi.Satışİadesi).Sum(x => x.ToplamTutar.Hariç);

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g)
    {
        var (a, b) = Yıl(yıl);
        var (pa, pb) = Yıl(yıl - 1);
        var f1 = new VeriFiltre(a, new DateTime(yıl, 12, 31));
        var f0 = new VeriFiltre(pa, new DateTime(yıl - 1, 12, 31));
        decimal motor1 = Kanonik(v.Satışlar(f1));
        // The raw side mirrors the same subtraction: the sales net minus the returns net.
        decimal ham1 = Ham.MainNet(c, HamTip.Satış, a, b) - Ham.MainNet(c, HamTip.İade, a, b);
        var ccKapi = Tut("DB-içi çapraz-kontrol (Dönem 1 net)", motor1, ham1, "₺");

        // Only the count of prior-year sale documents matters here. When it is zero, the
        // sufficiency gate fails.
        long satisDonem0 = Ham.MainSayı(c, HamTip.Satış, pa, pb);
        var veri = new KapiSonuc(satisDonem0 > 0,
            "veri-yeterlilik",
            satisDonem0 > 0
                ? $"karşılaştırma dönemi (yıl {yıl - 1}) {satisDonem0:N0} satış belgesi"
                : $"yıl {yıl - 1} verisi yok → karşılaştırma yapılamaz");
        var k3 = Kapı3Açık();
        // "veri-yok" is tested first, so a missing prior year overrides even a failed cross-check.
        string sınıf = !veri.Geçti ? "veri-yok"
                     : !ccKapi.Geçti ? "tutarsiz"
                     : k3.Geçti ? "ok" : "mutabakat";
        return new DogrulamaSonuc(RaporId, Ad, yıl, ccKapi, veri, k3, sınıf);
    }
}
