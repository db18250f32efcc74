using Dapper;
using Microsoft.Data.SqlClient;
using SirketAnaliz.Adapters.Melsania;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>
/// Adaptörü atlayan ham ölçümler: verilen bağlantıda salt-okunur SELECT, değerler parametreyle,
/// tarih yarı açık [bas, bit). Net tutar adaptördeki gibi TOPLAMTUTAR − KDVTUTARI (KDV hariç);
/// hareket kodları adaptörün HareketTipi'ninkiler.
/// </summary>
public static class Ham
{
    private const string Satır = "FROM TBL_FATURA_DETAY d JOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID\r\n" +
        "WHERE m.HAREKETTIPID IN @htip AND m.BELGETARIHI >= @bas AND m.BELGETARIHI < @bit";
    private const string Başlık = "FROM TBL_FATURA_MAIN m\r\n" +
        "WHERE m.HAREKETTIPID IN @htip AND m.BELGETARIHI >= @bas AND m.BELGETARIHI < @bit";

    private static int[] Kodlar(HamTip t) => t == HamTip.Satış ? HareketTipi.Satış : HareketTipi.Satışİadesi;

    /// <summary>Belge satırları: Σ MIKTAR ve Σ INDIRIMTUTARI (satır iskontosu).</summary>
    public static (decimal Miktar, decimal Iskonto) Detay(SqlConnection c, HamTip tip, DateTime bas, DateTime bit)
    {
        var (m, i) = c.QuerySingle<(decimal?, decimal?)>("SELECT SUM(d.MIKTAR) AS Miktar, SUM(d.INDIRIMTUTARI) AS Iskonto\r\n" + Satır,
            new { htip = Kodlar(tip), bas, bit }, commandTimeout: 240);
        return (m ?? 0, i ?? 0);
    }

    /// <summary>Belge başlıkları: Σ (TOPLAMTUTAR − KDVTUTARI).</summary>
    public static decimal MainNet(SqlConnection c, HamTip tip, DateTime bas, DateTime bit) =>
        c.QuerySingle<decimal?>("SELECT SUM(m.TOPLAMTUTAR - m.KDVTUTARI)\r\n" + Başlık,
            new { htip = Kodlar(tip), bas, bit }, commandTimeout: 240) ?? 0;

    /// <summary>Belge başlığı sayısı.</summary>
    public static long MainSayı(SqlConnection c, HamTip tip, DateTime bas, DateTime bit) =>
        c.QuerySingle<long>("SELECT COUNT_BIG(*)\r\n" + Başlık, new { htip = Kodlar(tip), bas, bit }, commandTimeout: 240);

    /// <summary>Alış satırları (miktarı ve neti pozitif olanlar, adaptörün alış süzgeci): Σ miktar, Σ net.</summary>
    public static (decimal Mik, decimal Net) AlışAgg(SqlConnection c, DateTime bas, DateTime bit)
    {
        var (m, n) = c.QuerySingle<(decimal?, decimal?)>("SELECT SUM(d.MIKTAR) AS Mik, SUM(d.TOPLAMTUTAR - d.KDVTUTARI) AS Net\r\n" + Satır +
            "\r\n  AND d.MIKTAR > 0 AND (d.TOPLAMTUTAR - d.KDVTUTARI) > 0",
            new { htip = HareketTipi.Alış, bas, bit }, commandTimeout: 240);
        return (m ?? 0, n ?? 0);
    }

    /// <summary>Satış satırlarındaki ayrı (ürün, mağaza) çifti sayısı.</summary>
    public static long DistinctÜrünMağaza(SqlConnection c, DateTime bas, DateTime bit) =>
        c.QuerySingle<long>("SELECT COUNT_BIG(*) FROM (SELECT DISTINCT d.STOKID, m.DEPOID\r\n" + Satır +
            " AND d.STOKID IS NOT NULL) x", new { htip = HareketTipi.Satış, bas, bit }, commandTimeout: 240);

    /// <summary>Satış satırlarındaki ayrı ürün sayısı.</summary>
    public static long DistinctSatılanÜrün(SqlConnection c, DateTime bas, DateTime bit) =>
        c.QuerySingle<long>("SELECT COUNT_BIG(DISTINCT d.STOKID)\r\n" + Satır,
            new { htip = HareketTipi.Satış, bas, bit }, commandTimeout: 240);

    /// <summary>Tablo veritabanında var mı.</summary>
    public static bool TabloVar(SqlConnection c, string ad) =>
        c.QuerySingle<long>("SELECT COUNT_BIG(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @ad", new { ad }) > 0;

    /// <summary>TBL_STOK_HAREKET'te verilen hareket tipindeki satır sayısı.</summary>
    public static long StokHarSayı(SqlConnection c, int hareketTipi, DateTime bas, DateTime bit) =>
        c.QuerySingle<long>("SELECT COUNT_BIG(*) FROM TBL_STOK_HAREKET\r\n" +
            "WHERE HAREKETTIPID = @hareketTipi AND BELGETARIHI >= @bas AND BELGETARIHI < @bit",
            new { hareketTipi, bas, bit }, commandTimeout: 240);
}
