using Dapper;
using SirketAnaliz.Host.Noise;

namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// Yetkili telefon defteri (<c>yetkili_cihazlar</c>): eşleşme onayında eklenir, IK el sıkışmasında
/// anahtar iziyle aranır, iptal bildiriminde iptal edilir. Zamanlar Unix saniyesi.
/// </summary>
public sealed class YerelAllowlistDepo
{
    private readonly GuvenlikDb _db;

    public YerelAllowlistDepo(GuvenlikDb db) => _db = db;

    /// <summary>Telefon anahtar izine (SHA-256, küçük harfli hex) ait en son cihaz; yoksa null.</summary>
    public YetkiliCihaz? FpIleBul(string fp)
    {
        using var c = _db.Ac();
        return c.QueryFirstOrDefault<YetkiliCihaz>(
            "SELECT cihaz_id AS CihazId, durum AS Durum FROM yetkili_cihazlar WHERE pub_telefon_fp = @fp ORDER BY cihaz_id DESC LIMIT 1",
            new { fp });
    }

    /// <summary>Aktarıcının atadığı cihaz id ile telefonu 'aktif' olarak ekler.</summary>
    public void Ekle(long cihazId, string pubTelefonB64, string fp, string? takmaAd, string platform)
    {
        using var c = _db.Ac();
        c.Execute("""
            INSERT INTO yetkili_cihazlar (cihaz_id, pub_telefon_b64, pub_telefon_fp, takma_ad, platform, paired_at)
            VALUES (@cihazId, @pubTelefonB64, @fp, @takmaAd, @platform, @zaman)
            """, new { cihazId, pubTelefonB64, fp, takmaAd, platform, zaman = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    /// <summary>Cihazı sebebiyle 'iptal' eder.</summary>
    public void Iptal(long cihazId, string sebep)
    {
        using var c = _db.Ac();
        c.Execute("UPDATE yetkili_cihazlar SET durum = 'iptal', iptal_zamani = @zaman, iptal_sebep = @sebep WHERE cihaz_id = @cihazId",
            new { cihazId, sebep, zaman = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }
}
