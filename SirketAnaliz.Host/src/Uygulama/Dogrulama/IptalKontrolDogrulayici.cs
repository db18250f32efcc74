using Dapper;
using Microsoft.Data.SqlClient;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>Rapor 8 — iptal edilen ürün (kayıp/hata analizi).</summary>
/// <remarks>Veri YAPISAL YOK → rapor KURULMUYOR + kanıt
/// (dürüst intikal kalıbı, rapor 4 ile AYNI). Gün-sonu öncesi iptal
/// DB'de yok — kaynakta filtrelenmiş; ciromuzu iptal kirletmiyor. DB keşfi:
/// iptal/void benzeri kolonlar isimle taranır (0 adet = bulunamadı).</remarks>
public sealed class IptalKontrolDogrulayici : IRaporDogrulayici
{
    /// <summary>
    /// Report 8 builds no report rows; it only records whether cancellation data exists.
    /// </summary>
    public string RaporId => "8";
    public string Ad => "İptal edilen ürün";

    public DogrulamaSonuc Çalıştır(SqlConnection c, int yıl,
        IKanonikVeri v, MelsaniaGercek g)
    {
        var (a, b) = DogrulamaOrtak.Yıl(yıl);

        // (A) TBL_FATURA_MAIN üzerinde bilinen iptal kolon adlarının taraması
        // (veri-yeterlilik kanıtı).
        long iptalKolonSay = c.QuerySingle<long?>(
            @"SELECT COUNT_BIG(*) FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = 'TBL_FATURA_MAIN'
  AND COLUMN_NAME IN ('IPTAL','SILINDI','IPTALMI','ISCANCELLED')") ?? 0;
        // yıl içindeki satış başlık sayısı
        long tümToplamYıl = Ham.MainSayı(c, HamTip.Satış, a, b);
        // This gate always passes; it only reports how many cancellation-like columns the schema
        // scan found.
        var kk = new KapiSonuc(true, "DB-içi çapraz-kontrol",
            $"TBL_FATURA_MAIN iptal/void kolonu: {iptalKolonSay} adet bulundu");
        // Any one of the four listed column names counts as enough data, so a match flips the
        // report out of "veri-yok".
        var ya = new KapiSonuc(iptalKolonSay > 0,
            "veri-yeterlilik",
            iptalKolonSay > 0
                ? "iptal kolonu var — rapor aktive edilebilir (sonraki faz)"
                : "iptal belgesi YAPISAL YOK (gün-sonu öncesi filtrelenir, " +
                  "docs/04 kanıtlı) → ciro/#2 iptalle kirli DEĞİL; rapor yok");
        var kf3 = DogrulamaOrtak.Kapı3Açık();
        // Zero matching columns wins over the third gate, so the status stays "veri-yok" whatever
        // Kapı3Açık returns.
        var durum = iptalKolonSay == 0
            ? "veri-yok" : (kf3.Geçti ? "ok" : "mutabakat");
        return new DogrulamaSonuc(RaporId, Ad, yıl, kk, ya, kf3, durum);
    }
}
