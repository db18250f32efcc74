using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// ERP adaptörünü seçip kanonik veri sağlayıcı üretir. Şu an yalnız
/// Melsania adaptörü var; yeni ERP = bu metoda bir dal.
/// </summary>
public sealed class KanonikVeriSaglayici
{
    private AyarDeposu _ayar;
    private VeriOnbellek _önbellek;

    // Yerel snapshot yöneticisi (null ise yalnız canlı).
    private SnapshotYonetici _snapshot;

    public KanonikVeriSaglayici(AyarDeposu ayar, VeriOnbellek önbellek,
                                SnapshotYonetici snapshot = null)
    {
        _ayar = ayar;
        _önbellek = önbellek;
        _snapshot = snapshot;
    }

    public VeriOnbellek Önbellek => _önbellek;

    public string Kaynak
    {
        get
        {
            // The label is built on every read and checks the current year's snapshot each time,
            // so it follows snapshot state without a restart.
            string ad = ErpAd();
            if (_snapshot == null) return ad;
            // Bu yılın snapshot'ı varsa ve bozuk değilse etiket buna göre;
            // yoksa canlı etiketi kalır.
            int yıl = DateTime.Today.Year;
            SnapshotDurum durum = _snapshot.Durum(yıl);
            return durum.Var && !durum.Bozuk ? "Yerel snapshot · " + ad : ad;
        }
    }

    /// <summary>
    /// Verinin alındığı an (UTC): bu yılın geçerli snapshot'ı varsa onun
    /// alınma zamanı, yoksa önbelleğin son gerçek çekim zamanı.
    /// </summary>
    public DateTime? VeriZamanıUtc
    {
        get
        {
            if (_snapshot != null)
            {
                SnapshotDurum durum = _snapshot.Durum(DateTime.Today.Year);
                // Meta is checked for null separately; a valid snapshot without metadata falls
                // back to the cache's last real fetch time.
                if (durum.Var && !durum.Bozuk && durum.Meta != null)
                    return durum.Meta.AlindiUtc;
            }
            return _önbellek.SonGerçekÇekimUtc;
        }
    }

    public IKanonikVeri Olustur(out string hata)
    {
        if (!_ayar.SqlBağlantısıVar)
        {
            hata = "Veritabanı bağlantısı kurulmadı. Önce kurulum sihirbazını tamamlayın.";
            return null;
        }
        // The name is lower-cased for the comparison only; ErpAd already title-cases it for
        // display.
        string erp = ErpAd().ToLowerInvariant();
        if (erp != "melsania")
        {
            hata = "'" + erp + "' ERP adaptörü henüz yok. Şu an yalnız Melsania destekleniyor.";
            return null;
        }
        hata = null;
        // The server/database pair is the cache key prefix, so switching databases never reuses
        // another database's entries.
        string kimlik = _ayar.Güncel.Sql.Sunucu + "/" + _ayar.Güncel.Sql.Veritabani;

        // Snapshot yöneticisi yoksa yalnız canlı kaynak; varsa yıl
        // snapshot'ı ile canlı kaynak hibrit olarak birleştirilir.
        if (_snapshot == null)
        {
            var canlı = CanliWrap(kimlik);
            if (canlı == null) hata = "SQL şifresi okunamadı. Kurulum sihirbazını yeniden çalıştırın.";
            return canlı;
        }
        // Year snapshot and live source are passed as factories, so each is opened when the hybrid
        // asks, not here; a later password or snapshot change takes effect without rebuilding.
        var hibrit = new HibritKanonikVeri(
            YilSnapshot, CanliKaynak, DateTime.Today.Year);
        return new KanonikVeriOnbellek(hibrit, _önbellek, kimlik);
    }

    /// <summary>
    /// O yılın salt-okunur açılan snapshot'ı. Snapshot yoksa, bozuksa
    /// veya hazırlığı sürüyorsa null.
    /// </summary>
    private IKanonikVeri YilSnapshot(int yıl)
    {
        if (_snapshot == null) return null;
        SnapshotDurum durum = _snapshot.Durum(yıl);
        // A snapshot still being prepared is skipped so a half-written file is never opened.
        if (!durum.Var || durum.Bozuk || durum.Calisiyor) return null;
        string yol = _snapshot.DosyaYolu(yıl);
        // The SQLite file is opened through a factory, read-only.
        return new SnapshotKanonikVeri(
            () => SirketAnaliz.Adapters.Snapshot.SqliteSnapshotDepo
                     .AcSaltOkunur(yol));
    }

    /// <summary>
    /// Canlı Melsania adaptörü. Şifre yoksa null.
    /// </summary>
    private IKanonikVeri CanliKaynak()
    {
        string sifre = _ayar.SqlSifreOku();
        // A null or empty password yields no live source; in the live-only path Olustur then
        // returns null with a message in hata.
        if (string.IsNullOrEmpty(sifre)) return null;
        var bilgi = new SirketAnaliz.Adapters.Baglanti.SqlBaglantiBilgi(
            _ayar.Güncel.Sql.Sunucu, _ayar.Güncel.Sql.Veritabani,
            _ayar.Güncel.Sql.Kullanici, sifre,
            _ayar.Güncel.Sql.Sifrele, _ayar.Güncel.Sql.SertifikayaGuven);
        return new SirketAnaliz.Adapters.Melsania.MelsaniaKanonikVeri(
            bilgi, _ayar.Güncel.YilStratejisi, _ayar.Güncel.YilDbKalibi);
    }

    /// <summary>
    /// Tam kanonik (IKanonikVeri) + delta (IKanonikDelta) aynı bağlantı
    /// bilgisiyle, önbelleksiz canlı adaptörden. Şifre yoksa veya ERP
    /// desteklenmiyorsa null.
    /// </summary>
    public (IKanonikVeri Tam, IKanonikDelta Delta)? CanliVeDelta()
    {
        string sifre = _ayar.SqlSifreOku();
        if (string.IsNullOrEmpty(sifre)) return null;
        string erp = ErpAd().ToLowerInvariant();
        if (erp != "melsania") return null;
        var bilgi = new SirketAnaliz.Adapters.Baglanti.SqlBaglantiBilgi(
            _ayar.Güncel.Sql.Sunucu, _ayar.Güncel.Sql.Veritabani,
            _ayar.Güncel.Sql.Kullanici, sifre,
            _ayar.Güncel.Sql.Sifrele, _ayar.Güncel.Sql.SertifikayaGuven);
        // The delta is built with the same connection info and is given this full source, so both
        // read one database; neither is wrapped in the cache.
        var tam = new SirketAnaliz.Adapters.Melsania.MelsaniaKanonikVeri(
            bilgi, _ayar.Güncel.YilStratejisi, _ayar.Güncel.YilDbKalibi);
        var delta = new SirketAnaliz.Adapters.Melsania.MelsaniaKanonikDelta(
            bilgi, tam, _ayar.Güncel.YilStratejisi, _ayar.Güncel.YilDbKalibi);
        return (tam, delta);
    }

    private IKanonikVeri CanliWrap(string dbKimlik)
    {
        IKanonikVeri kaynak = CanliKaynak();
        if (kaynak == null) return null;
        return new KanonikVeriOnbellek(kaynak, _önbellek, dbKimlik);
    }

    private string ErpAd()
    {
        string ad = (_ayar.Güncel.Erp ?? "melsania").Trim();
        // A null setting falls back to "melsania" and a blank one to "Melsania"; otherwise the first
        // letter is upper-cased and the rest lower-cased.
        return ad.Length == 0 ? "Melsania"
            : char.ToUpperInvariant(ad[0]) + ad.Substring(1).ToLowerInvariant();
    }
}
