/*
 * Serves canonical-data reads from a snapshot store. Each read opens a store through a factory,
 * runs one query and disposes it, and retries on transient I/O errors. Month-aligned summary
 * requests read the store's precomputed summary tables. Other date ranges are computed by
 * OzetHesap, which is handed this same instance as its data source. When an already open store is
 * supplied, every read wraps it in a wrapper whose Dispose does nothing, so that store stays open
 * across reads.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Snapshot;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// IKanonikVeri sağlayıcısı: her okumada snapshot deposunu açar, okur, kapatır.
/// Geçici I/O hatalarında kısa beklemeyle yeniden dener; sonra hata yukarı fırlar.
/// </summary>
public sealed class SnapshotKanonikVeri : IKanonikVeri
{
    /// <summary>
    /// Invoked once per attempt in Dene, so each retry gets a store from a fresh call, and Dene
    /// disposes whatever it returns.
    /// </summary>
    private readonly Func<ISnapshotDepo> _depoFabrika;
    public SnapshotKanonikVeri(Func<ISnapshotDepo> depoFabrika) { _depoFabrika = depoFabrika; }
    /// <summary>
    /// A new wrapper is made for every read, but all of them forward to the same caller-owned
    /// store, which is never closed here.
    /// </summary>
    public SnapshotKanonikVeri(ISnapshotDepo açıkDepo)
        : this(() => new SahipsizDepoSarmali(açıkDepo)) { }

    /// <summary>
    /// Attempts 1 and 2 swallow only errors that GeciciIoHatasi accepts. Attempt 3 has no catch, so
    /// its error reaches the caller, and any non-transient error propagates at once.
    /// </summary>
    private T Dene<T>(Func<ISnapshotDepo, T> oku)
    {
        // Okumada geçici disk I/O / kilit hatasında kısa beklemeyle tekrar dene
        // (en çok 3 deneme); sonrasında hata çağırana fırlar.
        for (int i = 1; ; i++)
        {
            try
            {
                // Disposed at the end of every attempt, so oku must return data that no longer
                // depends on the open store.
                using var depo = _depoFabrika();
                return oku(depo);
            }
            catch (Exception ex) when (i < 3 && GeciciIoHatasi(ex))
            {
                // The wait grows linearly with the attempt: 60 ms after the first failure and 120
                // ms after the second.
                System.Threading.Thread.Sleep(60 * i);
            }
        }
    }

    /// <summary>
    /// Classification looks only at the message text, matched case-insensitively, so an exception
    /// of any type whose message contains one of these phrases counts as transient.
    /// </summary>
    private static bool GeciciIoHatasi(Exception e)
    {
        string m = e.Message;
        return m.Contains("disk I/O", StringComparison.OrdinalIgnoreCase)
            || m.Contains("malformed", StringComparison.OrdinalIgnoreCase)
            || m.Contains("not a database", StringComparison.OrdinalIgnoreCase)
            || m.Contains("locked", StringComparison.OrdinalIgnoreCase)
            || m.Contains("busy", StringComparison.OrdinalIgnoreCase);
    }

    // Snapshot dosyası tek yıl tutar; mevcut yıl meta kaydından okunur.
    public IReadOnlyList<int> MevcutYıllar()
        => Dene(d => { var m = d.MetaOku(); return m != null ? new[] { m.Yil } : []; });

    /// <summary>
    /// Each of these list reads opens and disposes its own store, with its own retries.
    /// </summary>
    public IReadOnlyList<Magaza> Mağazalar() => Dene(d => d.Magazalar());
    public IReadOnlyList<Kasiyer> Kasiyerler() => Dene(d => d.Kasiyerler());
    public IReadOnlyList<Urun> Ürünler() => Dene(d => d.Urunler());
    /// <summary>
    /// Loads the whole product list on every call and scans it; returns null when no product has
    /// the id.
    /// </summary>
    public Urun? Urun(int id) => Ürünler().FirstOrDefault(u => u.Id == id);
    public IReadOnlyList<Satis> Satışlar(VeriFiltre filtre) => Dene(d => d.Satislar(filtre));
    public IReadOnlyList<AlisKalem> AlışKalemleri(VeriFiltre filtre) => Dene(d => d.AlisKalemleri(filtre));
    public IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int> mağazaIdleri) => Dene(d => d.StokDurumu(mağazaIdleri));
    /// <summary>
    /// Always returns an empty list without touching the store.
    /// </summary>
    public IReadOnlyList<StokHareket> StokHareketleri(VeriFiltre filtre) => Array.Empty<StokHareket>();

    /// <summary>
    /// Example: product 7 has lines of 10 × 2.50 and 30 × 3.00, giving T = 115 and M = 40, so
    /// 2.875. decimal.Round uses to-even rounding at 4 places. Products with no usable line are
    /// absent from the map.
    /// </summary>
    public IReadOnlyDictionary<int, decimal> UrunMaliyetHaritasi()
    {
        // Ham alış kalemlerinden miktar-ağırlıklı birim maliyet; ay filtresiz
        // toplam (maliyet zamansız).
        var toplamlar = Dene(d =>
        {
            var o = new Dictionary<int, (decimal T, decimal M)>();
            // A null filter asks the store for all purchase lines, so the cost ignores the
            // request's date range.
            foreach (var k in d.AlisKalemleri(null))
            {
                // Lines with zero or negative quantity or price are skipped, so they neither pull
                // the average down nor leave a zero divisor.
                if (k.Miktar <= 0m || k.BirimNetHariç <= 0m) continue;
                decimal t = k.Miktar * k.BirimNetHariç;
                o[k.UrunId] = o.TryGetValue(k.UrunId, out var a) ? (a.T + t, a.M + k.Miktar) : (t, k.Miktar);
            }
            return o;
        });
        var harita = new Dictionary<int, decimal>(toplamlar.Count);
        foreach (var (id, (T, M)) in toplamlar)
        {
            if (M > 0m && T > 0m) harita[id] = decimal.Round(T / M, 4);
        }
        return harita;
    }

    public IReadOnlyList<SatisSatiri> SatışSatırları(VeriFiltre filtre)
        => Dene(d => d.SatisSatirlari(filtre));

    // Ay-hizalı isteklerde snapshot'ın ÖNCEDEN HESAPLI özet tablolarından okur;
    // aksi halde (gün aralığı gibi ince filtre) ham satırlardan hesaplanır.
    private static bool AyHizali(VeriFiltre f)
        => f.Başlangıç == new DateTime(f.Başlangıç.Year, f.Başlangıç.Month, 1)
        && f.Bitiş.Date == new DateTime(f.Bitiş.Year, f.Bitiş.Month, DateTime.DaysInMonth(f.Bitiş.Year, f.Bitiş.Month));

    /// <summary>
    /// Aligned means the start is exactly midnight on day 1 and the end falls on the month's last
    /// day at any time. For example, 2024-03-01 to 2024-05-31 23:59 uses the precomputed table,
    /// while a start of 2024-03-02 goes to OzetHesap.
    /// </summary>
    public IReadOnlyList<MagazaAyOzet> MagazaAyOzeti(VeriFiltre filtre)
        => AyHizali(filtre) ? Dene(d => d.OzetMagazaAyi(filtre))
                            : OzetHesap.MagazaAyOzeti(this, filtre);
    /// <summary>
    /// Same alignment rule as MagazaAyOzeti.
    /// </summary>
    public IReadOnlyList<UrunMagazaAyOzet> UrunMagazaAyOzeti(VeriFiltre filtre)
        => AyHizali(filtre) ? Dene(d => d.OzetUrunMagazaAyi(filtre))
                            : OzetHesap.UrunMagazaAyOzeti(this, filtre);
    /// <summary>
    /// Same alignment rule as MagazaAyOzeti.
    /// </summary>
    public IReadOnlyList<UrunAyOzet> UrunAyOzeti(VeriFiltre filtre)
        => AyHizali(filtre) ? Dene(d => d.OzetUrunAyi(filtre))
                            : OzetHesap.UrunAyOzeti(this, filtre);

    /// <summary>
    /// Dışarıdan verilen açık depoyu sarar. Dene her okumadan sonra Dispose eder;
    /// bu sarmal iç depoyu kapatmaz, böylece aynı depo sonraki okumalarda da açık kalır.
    /// </summary>
    private sealed class SahipsizDepoSarmali : ISnapshotDepo, IDisposable
    {
        private readonly ISnapshotDepo _iç;
        public SahipsizDepoSarmali(ISnapshotDepo iç) { _iç = iç; }
        /// <summary>
        /// Every member, including the write members, forwards its arguments unchanged to the inner
        /// store.
        /// </summary>
        public SnapshotMeta? MetaOku() => _iç.MetaOku();
        public void MetaYaz(SnapshotMeta meta) => _iç.MetaYaz(meta);
        public void MagazalariYaz(IEnumerable<Magaza> k) => _iç.MagazalariYaz(k);
        public void UrunleriYaz(IEnumerable<Urun> k) => _iç.UrunleriYaz(k);
        public void KasiyerleriYaz(IEnumerable<Kasiyer> k) => _iç.KasiyerleriYaz(k);
        public void SatislariYaz(IEnumerable<Satis> k) => _iç.SatislariYaz(k);
        public void SatisSatirlariYaz(IEnumerable<SatisSatiri> k) => _iç.SatisSatirlariYaz(k);
        public void AlisKalemleriYaz(IEnumerable<AlisKalem> k) => _iç.AlisKalemleriYaz(k);
        public void StokDurumuYaz(IEnumerable<StokDurum> k) => _iç.StokDurumuYaz(k);
        public IReadOnlyList<Magaza> Magazalar() => _iç.Magazalar();
        public IReadOnlyList<Urun> Urunler() => _iç.Urunler();
        public IReadOnlyList<Kasiyer> Kasiyerler() => _iç.Kasiyerler();
        public IReadOnlyList<Satis> Satislar(VeriFiltre? f = null) => _iç.Satislar(f);
        public IReadOnlyList<SatisSatiri> SatisSatirlari(VeriFiltre? f = null) => _iç.SatisSatirlari(f);
        public IReadOnlyList<AlisKalem> AlisKalemleri(VeriFiltre? f = null) => _iç.AlisKalemleri(f);
        public IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int>? m = null) => _iç.StokDurumu(m);
        public void OzetleriHesapla() => _iç.OzetleriHesapla();
        public IReadOnlyList<MagazaAyOzet> OzetMagazaAyi(VeriFiltre f) => _iç.OzetMagazaAyi(f);
        public IReadOnlyList<UrunMagazaAyOzet> OzetUrunMagazaAyi(VeriFiltre f) => _iç.OzetUrunMagazaAyi(f);
        public IReadOnlyList<UrunAyOzet> OzetUrunAyi(VeriFiltre f) => _iç.OzetUrunAyi(f);
        public void Dispose() { /* iç depo çağıranındır; burada kapatılmaz */ }
    }
}
