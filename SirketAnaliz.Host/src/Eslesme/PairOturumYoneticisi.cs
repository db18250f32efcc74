using Dapper;
using Microsoft.Data.Sqlite;
using SirketAnaliz.Host.Noise;

namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// Telefon eşleşmesinin (Noise XX) dükkan tarafı; aynı anda tek açık oturum. Oturumun aşaması,
/// bitişi ve m3 sonrası değerleri <c>eslesme_geciciler</c>'de, Noise durumu bellekte tutulur.
/// Sıra: Baslat (QrAcik) → M2Hazirla (M2Gonderildi) → M3Tamamla (OnayBekliyor) → OnaylaTamamla
/// (OnaylandiBekleniyor) → Tamamlandi.
/// </summary>
public sealed class PairOturumYoneticisi
{
    private readonly GuvenlikDb _db;
    private readonly DukkanAnahtarcisi _anahtarci;
    private readonly YerelAllowlistDepo _allowlist;
    private readonly object _kilit = new();

    private long? _oturumId;
    private string? _kodKisa;
    private string? _sebep;
    private EslesmePrologue? _prologue;
    private NoiseResponder? _responder;

    public PairOturumYoneticisi(GuvenlikDb db, DukkanAnahtarcisi anahtarci, YerelAllowlistDepo allowlist)
    {
        _db = db;
        _anahtarci = anahtarci;
        _allowlist = allowlist;
    }

    /// <summary>Aktarıcının açtığı oturumu QrAcik olarak kaydeder; açık bir önceki oturum iptal edilir.
    /// Kod gizli, dükkan anahtarı, dükkan adı ve kurulum QR'da telefona gider; burada saklanmaz.</summary>
    public void Baslat(long oturumId, string kodKisa, string kodGizliB64Url, string pubDukkanB64,
        int expiresInSn, EslesmePrologue prologue, string shopName, string installId)
    {
        lock (_kilit)
        {
            Iptal("yeni-oturum");
            var simdi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var c = _db.Ac();
            c.Execute("INSERT OR REPLACE INTO eslesme_geciciler (oturum_id, durum, expires_at, olusturma) VALUES (@oturumId, @durum, @bitis, @simdi)",
                new { oturumId, durum = nameof(PairAsama.QrAcik), bitis = simdi + expiresInSn, simdi });
            (_oturumId, _kodKisa, _prologue, _sebep) = (oturumId, kodKisa, prologue, null);
        }
    }

    /// <summary>Telefonun m1'ini okuyup m2'yi üretir; oturum bu değilse ya da sırası değilse null,
    /// m1 çözülemezse oturum Hata ile biter ve null.</summary>
    public byte[]? M2Hazirla(long oturumId, byte[] m1)
    {
        lock (_kilit)
        {
            if (_oturumId != oturumId || AsamaOku() != PairAsama.QrAcik) return null;
            var anahtar = _anahtarci.StatikAnahtariSagla();
            try
            {
                _responder = new NoiseResponder();
                _responder.Baslat(anahtar.Ozel, _prologue!.Baytlar());
                var m2 = _responder.M2Hazirla(m1);
                AsamaYaz(PairAsama.M2Gonderildi);
                return m2;
            }
            catch (Exception) { Bitir(PairAsama.Hata, "m1-cozulemedi"); return null; }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(anahtar.Ozel); }
        }
    }

    /// <summary>m3'ü okur; geçerse telefon anahtarı ve handshake hash'i kaydedilir (OnayBekliyor).
    /// Çözülemezse (ör. prologue farklı) oturum Hata ile biter ve false.</summary>
    public bool M3Tamamla(long oturumId, byte[] m3)
    {
        lock (_kilit)
        {
            if (_oturumId != oturumId || _responder is null || AsamaOku() != PairAsama.M2Gonderildi) return false;
            try { _responder.M3Tamamla(m3); }
            catch (Exception) { Bitir(PairAsama.Hata, "m3-dogrulanamadi"); return false; }
            using var c = _db.Ac();
            c.Execute("UPDATE eslesme_geciciler SET durum = @durum, pub_telefon_b64 = @pub, noise_h_hex = @h WHERE oturum_id = @oturumId",
                new { durum = nameof(PairAsama.OnayBekliyor), pub = _responder.PubTelefonB64Url(), h = _responder.HandshakeHashHex(), oturumId });
            return true;
        }
    }

    /// <summary>Oturum onay bekliyorsa aktarıcıya gidecek hash ve telefon anahtarı; değilse null.</summary>
    public OnayParametreleri? OnayParametreleriOku(long oturumId)
    {
        using var c = _db.Ac();
        return c.QuerySingleOrDefault<OnayParametreleri>(
            "SELECT noise_h_hex AS HHex, pub_telefon_b64 AS PubTelefonB64Url FROM eslesme_geciciler WHERE oturum_id = @oturumId AND durum = @durum",
            new { oturumId, durum = nameof(PairAsama.OnayBekliyor) });
    }

    /// <summary>Aktarıcının onayından sonra telefonu yerel allowlist'e ekler (OnaylandiBekleniyor).</summary>
    public OnaylaSonuc OnaylaTamamla(long oturumId, long cihazId, string takmaAd, string platform)
    {
        lock (_kilit)
        {
            if (_oturumId != oturumId || _responder is null || AsamaOku() != PairAsama.OnayBekliyor)
                return new OnaylaSonuc(false, "asama-uyumsuz");
            try { _allowlist.Ekle(cihazId, _responder.PubTelefonB64Url()!, _responder.PubTelefonFp()!, takmaAd, platform); }
            catch (SqliteException e) { return new OnaylaSonuc(false, e.Message); }
            AsamaYaz(PairAsama.OnaylandiBekleniyor);
            return new OnaylaSonuc(true, null);
        }
    }

    /// <summary>Aktarıcı eşleşmenin bittiğini bildirdi: onaylanmış oturum Tamamlandi olur.</summary>
    public void Tamamlandi(long oturumId)
    {
        lock (_kilit)
        {
            if (_oturumId == oturumId && AsamaOku() == PairAsama.OnaylandiBekleniyor)
                Bitir(PairAsama.Tamamlandi, null);
        }
    }

    /// <summary>Açık oturumu (bitmemişse) sebebiyle iptal eder.</summary>
    public void Iptal(string sebep)
    {
        lock (_kilit)
        {
            if (_oturumId is not null && AsamaOku() is not (PairAsama.Tamamlandi or PairAsama.IptalEdildi or PairAsama.Hata))
                Bitir(PairAsama.IptalEdildi, sebep);
        }
    }

    /// <summary>Son oturumun ekran özeti.</summary>
    public PairOturumOzet DurumOku()
    {
        lock (_kilit)
        {
            if (_oturumId is null) return new PairOturumOzet(null, null, null, null, null);
            using var c = _db.Ac();
            var bitis = c.QuerySingle<long>("SELECT expires_at FROM eslesme_geciciler WHERE oturum_id = @oturumId", new { oturumId = _oturumId });
            return new PairOturumOzet(_oturumId, AsamaOku(), _kodKisa, DateTimeOffset.FromUnixTimeSeconds(bitis), _sebep);
        }
    }

    private PairAsama? AsamaOku()
    {
        using var c = _db.Ac();
        var durum = c.QuerySingleOrDefault<string>("SELECT durum FROM eslesme_geciciler WHERE oturum_id = @oturumId",
            new { oturumId = _oturumId });
        return Enum.TryParse<PairAsama>(durum, out var a) ? a : null;
    }

    private void AsamaYaz(PairAsama asama)
    {
        using var c = _db.Ac();
        c.Execute("UPDATE eslesme_geciciler SET durum = @durum WHERE oturum_id = @oturumId",
            new { durum = asama.ToString(), oturumId = _oturumId });
    }

    /// <summary>Oturumu bir çıkış aşamasıyla bitirir; Noise durumu silinir.</summary>
    private void Bitir(PairAsama asama, string? sebep)
    {
        AsamaYaz(asama);
        _sebep = sebep;
        _responder?.Dispose();
        _responder = null;
    }
}
