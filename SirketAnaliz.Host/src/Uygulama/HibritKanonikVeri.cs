using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Yıl-farkında hibrit veri sarmalayıcı: talep edilen yıl için önbellekten okur,
/// önbellekte yoksa canlı yapılandırılmış veritabanına düşer.
///
/// Canlı bağlantı yalnız önbellekte olmayan yıl istenince ve mevcut yıllar
/// listesi için denenir.
/// </summary>
public sealed class HibritKanonikVeri : IKanonikVeri
{
    /// <summary>
    /// Called once per requested year; a null return means that year has no snapshot and the live
    /// source is used instead.
    /// </summary>
    private readonly Func<int, IKanonikVeri?> _snapshotKaynak;
    private readonly Lazy<IKanonikVeri?> _canli;
    private readonly int _varsayılanYıl;

    public HibritKanonikVeri(Func<int, IKanonikVeri?> snapshotKaynak, Func<IKanonikVeri?> canliFabrika, int varsayılanYıl)
    {
        _snapshotKaynak = snapshotKaynak;
        // Lazy runs the factory at most once, so a failed or null live connection is cached and
        // never retried for this instance.
        _canli = new Lazy<IKanonikVeri?>(canliFabrika);
        _varsayılanYıl = varsayılanYıl;
    }

    private IKanonikVeri Kaynak(int? yıl)
    {
        var hedef = yıl ?? _varsayılanYıl;
        // A snapshot always wins over the live source, even when the live connection is available.
        if (_snapshotKaynak(hedef) is { } snap) return snap;
        return _canli.Value
            ?? throw new InvalidOperationException($"Yıl {hedef} için snapshot yok ve canlı bağlantı kurulamadı.");
    }

    // Bir filtrenin tarih aralığı birden fazla takvim yılına uzanıyorsa,
	// her yılın kaynağını (snapshot/canlı) yıl ayrı ayrı seçip sonuçları
	// birleştir. Tek-yıl filtrelerde eski davranış korunur.
	private List<T> CokYil<T>(VeriFiltre f, Func<IKanonikVeri, VeriFiltre, IEnumerable<T>> oku)
	{
		// When the filter spans one calendar year, the range list has a single entry and is still
		// passed through as the narrowed filter.
		var aralıklar = YilBolme.Bol(f).ToList();
		if (aralıklar.Count == 1)
			return oku(Kaynak(aralıklar[0].Başlangıç.Year), aralıklar[0]).ToList();

		var sonuç = new List<T>();
		// Results are appended in range order, so rows from earlier years come before later ones;
		// nothing is deduplicated.
		foreach (var aralık in aralıklar)
			sonuç.AddRange(oku(Kaynak(aralık.Başlangıç.Year), aralık));
		return sonuç;
	}

	public IReadOnlyList<Magaza> Mağazalar() => Kaynak(null).Mağazalar();
    public IReadOnlyList<Kasiyer> Kasiyerler() => Kaynak(null).Kasiyerler();
    public IReadOnlyList<Urun> Ürünler() => Kaynak(null).Ürünler();

    public Urun? Urun(int id) => Kaynak(null).Urun(id);

    public IReadOnlyList<int> MevcutYıllar()
    {
        // Canlı bağlantı varsa tüm yılları o bilir; yoksa ya da hata verirse
        // varsayılan yılın kaynağı kullanılır.
        if (_canli.Value is { } canli)
        {
            try { return canli.MevcutYıllar(); }
            catch { /* canlı bağlantı yoksa yalnız önbellek kalır */ }
        }

        // Without a live source, only the years known to the default year's source are listed.
        return Kaynak(null).MevcutYıllar();
    }

    public IReadOnlyList<Satis> Satışlar(VeriFiltre f)
	{
		var sonuç = new List<Satis>();
		foreach (var aralık in YilBolme.Bol(f))
			sonuç.AddRange(Kaynak(aralık.Başlangıç.Year).Satışlar(aralık));
		return sonuç;
	}

	public IReadOnlyList<SatisSatiri> SatışSatırları(VeriFiltre f) => CokYil(f, (k, p) => k.SatışSatırları(p));
	public IReadOnlyList<AlisKalem> AlışKalemleri(VeriFiltre f) => CokYil(f, (k, p) => k.AlışKalemleri(p));
	/// <summary>Snapshot stok hareketi tutmaz: canlı bağlantı varsa hareketler ondan okunur.</summary>
	public IReadOnlyList<StokHareket> StokHareketleri(VeriFiltre f) =>
		_canli.Value?.StokHareketleri(f) ?? CokYil(f, (k, p) => k.StokHareketleri(p));
    /// <summary>
    /// Stock state and cost map always come from the default year's source.
    /// </summary>
    public IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int> mağazaIdleri) => Kaynak(null).StokDurumu(mağazaIdleri);
    public IReadOnlyDictionary<int, decimal> UrunMaliyetHaritasi() => Kaynak(null).UrunMaliyetHaritasi();
    public IReadOnlyList<MagazaAyOzet> MagazaAyOzeti(VeriFiltre f) => CokYil(f, (k, p) => k.MagazaAyOzeti(p));
    public IReadOnlyList<UrunMagazaAyOzet> UrunMagazaAyOzeti(VeriFiltre f) => CokYil(f, (k, p) => k.UrunMagazaAyOzeti(p));
    public IReadOnlyList<UrunAyOzet> UrunAyOzeti(VeriFiltre f) => CokYil(f, (k, p) => k.UrunAyOzeti(p));
}
