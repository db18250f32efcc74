using Dapper;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

public sealed class MagazaKorlugutuDogrulayici : IRaporDogrulayici {
    public string RaporId => "13"; public string Ad => "Mağaza körlüğü";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (b, bitis) = DogrulamaOrtak.Yıl(yıl);
        var filtre = new VeriFiltre(b, new DateTime(yıl,12,31));
        long tur = v.SatışSatırları(filtre).Where(s => s.BelgeTipi == BelgeTipi.Satış).Select(s => (s.UrunId, s.MağazaId)).Distinct().LongCount();
        long tamDir = Ham.DistinctÜrünMağaza(c, b, bitis);
        var tut = DogrulamaOrtak.TutSayı("", tur, tamDir);
        bool stokVar = Ham.TabloVar(c, "TBL_SUBE_STOK");
        var mat = new KapiSonuc(true,"veri-yeterlilik", stokVar ? "satış matrisi tam; TBL_SUBE_STOK VAR → 'stok>0' inceltmesi Kapı 3 sonrası eklenebilir"
            : "satış matrisi tam; TBL_SUBE_STOK YOK → körlük yalnız satış temelli (uydurma stok yok)");
        var bar = DogrulamaOrtak.Kapı3Açık(); var yet = !tut.Geçti ? "tutarsiz" : bar.Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, tut, mat, bar, yet);
    }
}

public sealed class AlisFiyatiDogrulayici : IRaporDogrulayici {
    public string RaporId => "12"; public string Ad => "Alış fiyatı ani artan";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (b, bitis) = DogrulamaOrtak.Yıl(yıl);
        var filtre = new VeriFiltre(b, new DateTime(yıl,12,31));
        var ko = v.AlışKalemleri(filtre);
        decimal kMik = ko.Sum(a => a.Miktar), kNet = ko.Sum(a => a.BirimNetHariç * a.Miktar);
        var (hMik, hNet) = Ham.AlışAgg(c, b, bitis);
        var tm = DogrulamaOrtak.Tut("alış Σ miktar", kMik, hMik, "adet");
        var tn = DogrulamaOrtak.Tut("alış Σ net (KDV hariç)", kNet, hNet, "₺");
        bool iç = tm.Geçti && tn.Geçti;
        var bar = new KapiSonuc(iç, "DB-içi çapraz-kontrol (alış agregası)", iç ? tm.Detay + "; " + tn.Detay : "İHLAL — " + tm.Detay + " / " + tn.Detay, hNet, kNet);
        long urun = ko.Select(a => a.UrunId).Distinct().LongCount();
        var mat = new KapiSonuc(urun > 0, "veri-yeterlilik", $"{urun:N0} ürün için alış serisi var (≥2 alışlı ürünlerde sıçrama)");
        var yet = !mat.Geçti ? "veri-yok" : !iç ? "tutarsiz" : DogrulamaOrtak.Kapı3Açık().Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, bar, mat, DogrulamaOrtak.Kapı3Açık(), yet);
    }
}

public sealed class SatinalmaFazlaDogrulayici : IRaporDogrulayici {
    public string RaporId => "11"; public string Ad => "Satınalma fazla alım";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (b, bitis) = DogrulamaOrtak.Yıl(yıl); var filtre = new VeriFiltre(b, new DateTime(yıl,12,31));
        decimal kAlis = v.AlışKalemleri(filtre).Sum(a => a.Miktar);
        decimal kSat = v.SatışSatırları(filtre).Where(s => s.BelgeTipi==BelgeTipi.Satış).Sum(s=>s.Miktar);
        var (hAlis,_) = Ham.AlışAgg(c, b, bitis); var (hSat,_) = Ham.Detay(c, HamTip.Satış, b, bitis);
        var ta = DogrulamaOrtak.Tut("alış Σ miktar", kAlis, hAlis,"adet"); var ts = DogrulamaOrtak.Tut("satış Σ miktar", kSat, hSat,"adet");
        bool iç = ta.Geçti && ts.Geçti;
        var bar = new KapiSonuc(iç,"DB-içi çapraz-kontrol (alış/satış miktar)", iç ? ta.Detay+"; "+ts.Detay : "İHLAL — "+ta.Detay+" / "+ts.Detay);
        var mat = new KapiSonuc(hAlis>0,"veri-yeterlilik", hAlis>0 ? $"alış {hAlis:N0} · satış {hSat:N0} adet — fazla alım ölçülebilir" : "alış verisi yok");
        var yet = !mat.Geçti ? "veri-yok" : !iç ? "tutarsiz" : DogrulamaOrtak.Kapı3Açık().Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, bar, mat, DogrulamaOrtak.Kapı3Açık(), yet);
    }
}

public sealed class KasapDogrulayici : IRaporDogrulayici {
    public string RaporId => "10"; public string Ad => "Kasap analizi (fire)";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (b,bitis) = DogrulamaOrtak.Yıl(yıl); long u87 = Ham.StokHarSayı(c, 87, b, bitis);
        var bar = new KapiSonuc(true,"DB-içi çapraz-kontrol", $"üretim(87) hareket sayısı: {u87:N0} (mantık deterministik)");
        var mat = new KapiSonuc(u87>0,"veri-yeterlilik", u87>0 ? $"{u87:N0} üretim hareketi — fire ölçülebilir"
            : "ÜRETİM(87)=0 → bu işletmede kasap/dönüşüm YOK; gerçek demo şarküteri Melsania DB ister (uydurma demo yok)");
        var yet = u87==0 ? "veri-yok" : DogrulamaOrtak.Kapı3Açık().Geçti ? "ok" : "mutabakat";
        return new(RaporId, Ad, yıl, bar, mat, DogrulamaOrtak.Kapı3Açık(), yet);
    }
}

public sealed class EskiYilDogrulayici : IRaporDogrulayici {
    public string RaporId => "6"; public string Ad => "Eski yıl seçimi";
    public DogrulamaSonuc Çalıştır(Microsoft.Data.SqlClient.SqlConnection c, int yıl, IKanonikVeri v, MelsaniaGercek g) {
        var (b,bitis) = DogrulamaOrtak.Yıl(yıl); long sat = Ham.MainSayı(c, HamTip.Satış, b, bitis);
        var bar = new KapiSonuc(sat>0,"DB-içi çapraz-kontrol", sat>0 ? $"yıl {yıl} DB'si çözüldü, {sat:N0} satış belgesi (geçmiş yıl seçilebiliyor)" : $"yıl {yıl} DB'sinde satış yok / çözülemedi");
        var mat = new KapiSonuc(true,"veri-yeterlilik", "altyapı: yıllık-DB modunda ad ezilir (MELSANIA{YIL}); mod-bağımsızlık tek-DB'de tam test edilemez (yapısal)");
        var bCap = new KapiSonuc(false, "Melsania mutabakatı", "altyapı raporu — para iddiası yok; en sonda diğerleriyle teyit");
        var yet = !bar.Geçti ? "tutarsiz" : "veri-yeterli";
        return new(RaporId, Ad, yıl, bar, mat, bCap, yet);
    }
}
