/*
 * Validates the cashier report by netting sales minus returns per cashier and summing those nets.
 * The sum is compared with the database-wide net for the year, and a count of distinct cashiers
 * serves as the data-sufficiency gate. Together with gate 3, these produce the class label.
 */
using Microsoft.Data.SqlClient;
using SirketAnaliz.Core.Kanonik;
using static SirketAnaliz.Host.Uygulama.Dogrulama.DogrulamaOrtak;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

public sealed class KasiyerDogrulayici : IRaporDogrulayici
{
    public string RaporId => "9";
    public string Ad => "Kasiyer analizi";

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g)
    {
        var (a, b) = Yıl(yıl);
        var f = new VeriFiltre(a, new DateTime(yıl, 12, 31));
        var bel = v.Satışlar(f);
        // Documents without a cashier id fall into the default-id group. Every document lands in
        // exactly one group, so the sum of group nets should equal the overall net that the
        // cross-check tests.
        decimal toplamMotor = bel.GroupBy(x => x.KasiyerId.GetValueOrDefault())
                                 .Sum(grp => grp.Where(x => x.BelgeTipi == BelgeTipi.Satış).Sum(x => x.ToplamTutar.Hariç)
                                           - grp.Where(x => x.BelgeTipi == BelgeTipi.Satışİadesi).Sum(x => x.ToplamTutar.Hariç));
        decimal toplamHam = Ham.MainNet(c, HamTip.Satış, a, b) - Ham.MainNet(c, HamTip.İade, a, b);
        var ccKapi = Tut("DB-içi çapraz-kontrol (Σ kasiyer net = toplam net)", toplamMotor, toplamHam, "₺");
        // Missing ids count as one cashier, so this is zero only when the year has no documents,
        // which gives "veri-yok".
        long kasiyerSayı = bel.Select(x => x.KasiyerId.GetValueOrDefault()).Distinct().Count();
        var veri = new KapiSonuc(kasiyerSayı > 0, "veri-yeterlilik",
            $"{kasiyerSayı:N0} ayrı kasiyer (CREATEUSERID) · TBL_USER_MAIN eşleme");
        var k3 = Kapı3Açık();
        string sınıf = !veri.Geçti ? "veri-yok"
                     : !ccKapi.Geçti ? "tutarsiz"
                     : k3.Geçti ? "ok" : "mutabakat";
        return new DogrulamaSonuc(RaporId, Ad, yıl, ccKapi, veri, k3, sınıf);
    }
}
