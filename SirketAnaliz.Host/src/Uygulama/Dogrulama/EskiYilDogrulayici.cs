/*
 * Checks report 6 only by counting the year's raw sales document headers on the given connection.
 * Any count above zero passes the cross-check gate, and that gate alone decides between "tutarsiz"
 * and "veri-yeterli".
 */
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

public sealed class EskiYilDogrulayici : IRaporDogrulayici {
    public string RaporId => "6"; public string Ad => "Eski yıl seçimi";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (bas,bit) = DogrulamaOrtak.Yıl(yıl); long sat = Ham.MainSayı(c, HamTip.Satış, bas, bit);
        var ccKapi = new KapiSonuc(sat>0,"DB-içi çapraz-kontrol", sat>0 ? $"yıl {yıl} DB'si çözüldü, {sat:N0} satış belgesi (geçmiş yıl seçilebiliyor)" : $"yıl {yıl} DB'sinde satış yok / çözülemedi");
        // The data gate always passes and Kapı 3 is always not passed, so neither affects the
        // class.
        var veri = new KapiSonuc(true,"veri-yeterlilik", "altyapı: yıllık-DB modunda ad ezilir (MELSANIA{YIL}); mod-bağımsızlık tek-DB'de tam test edilemez (yapısal)");
        var k3 = new KapiSonuc(false, "Melsania mutabakatı", "altyapı raporu — para iddiası yok; en sonda diğerleriyle teyit");
        var sınıf = !ccKapi.Geçti ? "tutarsiz" : "veri-yeterli";
        return new(RaporId, Ad, yıl, ccKapi, veri, k3, sınıf);
    }
}
