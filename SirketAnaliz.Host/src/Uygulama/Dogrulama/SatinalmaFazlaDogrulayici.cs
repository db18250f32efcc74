/*
 * Validates one year's excess-purchase report by summing purchase quantities and sales-document
 * quantities from canonical data and comparing each sum with raw database aggregates. The two
 * comparisons form one cross-check gate, raw purchase volume forms the data-sufficiency gate, and
 * both feed the result class.
 */
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

public sealed class SatinalmaFazlaDogrulayici : IRaporDogrulayici {
    public string RaporId => "11"; public string Ad => "Satınalma fazla alım";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (bas, bit) = DogrulamaOrtak.Yıl(yıl); var filtre = new VeriFiltre(bas, new DateTime(yıl,12,31));
        decimal kAlis = v.AlışKalemleri(filtre).Sum(a => a.Miktar);
        decimal kSat = v.SatışSatırları(filtre).Where(s => s.BelgeTipi==BelgeTipi.Satış).Sum(s=>s.Miktar);
        var (hAlis,_) = Ham.AlışAgg(c, bas, bit); var (hSat,_) = Ham.Detay(c, HamTip.Satış, bas, bit);
        var ta = DogrulamaOrtak.Tut("alış Σ miktar", kAlis, hAlis,"adet"); var ts = DogrulamaOrtak.Tut("satış Σ miktar", kSat, hSat,"adet");
        // The gate passes only if both quantity sums match; one mismatch fails the whole
        // cross-check.
        bool iç = ta.Geçti && ts.Geçti;
        var ccKapi = new KapiSonuc(iç,"DB-içi çapraz-kontrol (alış/satış miktar)", iç ? ta.Detay+"; "+ts.Detay : "İHLAL — "+ta.Detay+" / "+ts.Detay);
        var veri = new KapiSonuc(hAlis>0,"veri-yeterlilik", hAlis>0 ? $"alış {hAlis:N0} · satış {hSat:N0} adet — fazla alım ölçülebilir" : "alış verisi yok");
        // Missing raw purchases are checked first: with hAlis at 0 the class is "veri-yok" even if
        // the sums disagree.
        var sınıf = !veri.Geçti ? "veri-yok" : !iç ? "tutarsiz" : DogrulamaOrtak.Kapı3Açık().Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, ccKapi, veri, DogrulamaOrtak.Kapı3Açık(), sınıf);
    }
}
