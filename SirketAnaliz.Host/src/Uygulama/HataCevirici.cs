/*
 * Maps an exception to a HataZarf with a short code and a Turkish message, sometimes adding a tone
 * and a retry flag. Rules run in a fixed order and the first match wins: cancellation, disk space,
 * types whose name contains "Sql", a general timeout, then the fallback.
 */
namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Teknik .NET/SQL hatalarını <b>sade Türkçe</b> kullanıcı mesajına çevirir.
/// Kullanıcıya asla teknik özel durum gösterilmez.
/// Algılama, hatanın <b>tip adı</b> ve <b>mesaj metni</b> üzerinde büyük/küçük harf duyarsız yapılır.
/// </summary>
public static class HataCevirici
{
    public static HataZarf Cevir(Exception e)
    {
        // A null message becomes empty, so an exception with no text matches no message rule and
        // falls through to the type-name checks.
        string m = e.Message ?? "";
        // The disk check runs before this name is tested, so an SQL error whose message mentions
        // "disk full" becomes disk-dolu.
        string tipAdı = e.GetType().Name;

        // İşlem iptal edildi
        if (e is OperationCanceledException)
            return new HataZarf("iptal", "İşlem iptal edildi.", HataTonu.Bilgi, true);

        // Disk / yer sorunu
        if (Iceriyor(m, "not enough space", "disk full", "yeterli yer", "IOException")
            || (tipAdı.Contains("IOException", StringComparison.OrdinalIgnoreCase) && Iceriyor(m, "space", "disk")))
            return new HataZarf("disk-dolu",
                "Bilgisayarda yeterli boş alan yok. Yer açıp tekrar deneyin.");

        // ERP SQL Server kaynaklı (tip adı "Sql" içeriyorsa)
        if (tipAdı.Contains("Sql", StringComparison.OrdinalIgnoreCase))
        {
            // This is checked before the network phrases, so a message containing both gives
            // erp-giris-reddedildi.
            if (Iceriyor(m, "Login failed"))
                return new HataZarf("erp-giris-reddedildi",
                    "ERP veritabanı kullanıcı adı/şifresi reddedildi. Bağlantı ayarlarını kontrol edin.");

            if (Iceriyor(m, "network", "could not open a connection", "server was not found",
                    "transport-level", "Bağlantı kurulamadı"))
                return new HataZarf("erp-baglanti-yok",
                    "ERP sunucusuna ulaşılamadı. Sunucu ve ağ (VPN/Tailscale) bağlantısını kontrol edin.",
                    TekrarDenenebilir: true);

            if (Iceriyor(m, "Cannot open database"))
                return new HataZarf("erp-veritabani-yok",
                    "Belirtilen veritabanına erişilemedi. Veritabanı adını ve yetkileri kontrol edin.");

            // A message with both "network" and "timeout" has already matched erp-baglanti-yok. An
            // SQL timeout gets a code here instead of zaman-asimi.
            if (Iceriyor(m, "timeout"))
                return new HataZarf("sorgu-zaman-asimi",
                    "Sorgu zaman aşımına uğradı. Bağlantı yavaş ya da sunucu meşgul olabilir; tekrar deneyin.",
                    HataTonu.Uyari, true);

            return new HataZarf("erp-hata",
                "ERP veritabanı hatası. Bağlantıyı kontrol edip tekrar deneyin.", TekrarDenenebilir: true);
        }

        // Genel zaman aşımı (Sql dışı)
        if (tipAdı.Contains("Timeout", StringComparison.OrdinalIgnoreCase) || Iceriyor(m, "timeout"))
            return new HataZarf("zaman-asimi", "İşlem zaman aşımına uğradı. Lütfen tekrar deneyin.",
                HataTonu.Uyari, true);

        return new HataZarf("bilinmeyen", "Beklenmeyen bir sorun oldu. Yenileyip tekrar deneyin.", TekrarDenenebilir: true);
    }

    /// <summary>Yalnız düz metin.</summary>
    public static string Metin(Exception e) => Cevir(e).Mesaj;

    /// <summary>
    /// Returns true if any fragment occurs as a substring, ignoring case. With no fragments, Any
    /// returns false.
    /// </summary>
    private static bool Iceriyor(string metin, params string[] parcalar)
        => parcalar.Any(p => metin.Contains(p, StringComparison.OrdinalIgnoreCase));
}
