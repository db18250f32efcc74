/*
 * Checks report 12 by summing the canonical purchase lines' quantity and net value and comparing
 * each with the raw database aggregate for the same year, to within 0.01. Both must match for the
 * cross-check gate to pass.
 */
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

public sealed class AlisFiyatiDogrulayici : IRaporDogrulayici {
    public string RaporId => "12"; public string Ad => "Alış fiyatı ani artan";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (bas, bit) = DogrulamaOrtak.Yıl(yıl);
        var filtre = new VeriFiltre(bas, new DateTime(yıl,12,31));
        var kalemler = v.AlışKalemleri(filtre);
        // Net is rebuilt per line as unit net (excluding VAT) times quantity, e.g. 3 units at
        // 12.50 give 37.50. It is compared with the raw sum of TOPLAMTUTAR − KDVTUTARI.
        decimal kMik = kalemler.Sum(a => a.Miktar), kNet = kalemler.Sum(a => a.BirimNetHariç * a.Miktar);
        var (hMik, hNet) = Ham.AlışAgg(c, bas, bit);
        var tm = DogrulamaOrtak.Tut("alış Σ miktar", kMik, hMik, "adet");
        var tn = DogrulamaOrtak.Tut("alış Σ net (KDV hariç)", kNet, hNet, "₺");
        bool iç = tm.Geçti && tn.Geçti;
        var ccKapi = new KapiSonuc(iç, "DB-içi çapraz-kontrol (alış agregası)", iç ? tm.Detay + "; " + tn.Detay : "İHLAL — " + tm.Detay + " / " + tn.Detay, hNet, kNet);
        long urun = kalemler.Select(a => a.UrunId).Distinct().LongCount();
        var veri = new KapiSonuc(urun > 0, "veri-yeterlilik", $"{urun:N0} ürün için alış serisi var (≥2 alışlı ürünlerde sıçrama)");
        // Missing data is checked before inconsistency. Because Kapı3Açık is built as not passed,
        // a consistent year with data ends as "mutabakat".
        var sınıf = !veri.Geçti ? "veri-yok" : !iç ? "tutarsiz" : DogrulamaOrtak.Kapı3Açık().Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, ccKapi, veri, DogrulamaOrtak.Kapı3Açık(), sınıf);
    }
}
