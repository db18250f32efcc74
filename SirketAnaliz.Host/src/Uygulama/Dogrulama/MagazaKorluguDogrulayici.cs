/*
 * Validates one year's store-blindness report by counting distinct product–store pairs among
 * canonical sales lines of the sales document type and comparing that count with a raw database
 * count. A note reports whether a branch stock table exists, and the result class comes from the
 * count gate and the third gate.
 */
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

public sealed class MagazaKorluguDogrulayici : IRaporDogrulayici {
    public string RaporId => "13"; public string Ad => "Mağaza körlüğü";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (bas, bit) = DogrulamaOrtak.Yıl(yıl);
        var filtre = new VeriFiltre(bas, new DateTime(yıl,12,31));
        long motor = v.SatışSatırları(filtre).Where(s => s.BelgeTipi == BelgeTipi.Satış).Select(s => (s.UrunId, s.MağazaId)).Distinct().LongCount();
        long ham = Ham.DistinctÜrünMağaza(c, bas, bit);
        var ccKapi = DogrulamaOrtak.TutSayı("", motor, ham);
        bool stokVar = Ham.TabloVar(c, "TBL_SUBE_STOK");
        var veri = new KapiSonuc(true,"veri-yeterlilik", stokVar ? "satış matrisi tam; TBL_SUBE_STOK VAR → 'stok>0' inceltmesi Kapı 3 sonrası eklenebilir"
            : "satış matrisi tam; TBL_SUBE_STOK YOK → körlük yalnız satış temelli (uydurma stok yok)");
        // A failed count match gives "tutarsiz" whatever the third gate says; only when it passes
        // does that gate choose "ok" or "mutabakat".
        var k3 = DogrulamaOrtak.Kapı3Açık(); var sınıf = !ccKapi.Geçti ? "tutarsiz" : k3.Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, ccKapi, veri, k3, sınıf);
    }
}
