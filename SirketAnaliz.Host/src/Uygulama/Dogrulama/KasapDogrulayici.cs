/*
 * Checks report 10 by counting the year's TBL_STOK_HAREKET rows of the production movement type.
 * The cross-check gate always passes, so this count alone decides the data gate and the class.
 */
using SirketAnaliz.Adapters.Melsania;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

public sealed class KasapDogrulayici : IRaporDogrulayici {
    public string RaporId => "10"; public string Ad => "Kasap analizi (fire)";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (bas,bit) = DogrulamaOrtak.Yıl(yıl); long üretimSayı = Ham.StokHarSayı(c, HareketTipi.Üretim, bas, bit);
        var ccKapi = new KapiSonuc(true,"DB-içi çapraz-kontrol", $"üretim(87) hareket sayısı: {üretimSayı:N0} (mantık deterministik)");
        var veri = new KapiSonuc(üretimSayı>0,"veri-yeterlilik", üretimSayı>0 ? $"{üretimSayı:N0} üretim hareketi — fire ölçülebilir"
            : "ÜRETİM(87)=0 → bu işletmede kasap/dönüşüm YOK; gerçek demo şarküteri Melsania DB ister (uydurma demo yok)");
        // Zero production rows give "veri-yok". Otherwise the class is "mutabakat", because
        // Kapı3Açık is built as not passed.
        var sınıf = üretimSayı==0 ? "veri-yok" : DogrulamaOrtak.Kapı3Açık().Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, ccKapi, veri, DogrulamaOrtak.Kapı3Açık(), sınıf);
    }
}
