/*
 * Wraps an IKanonikVeri source so that every query goes through VeriOnbellek.Al with a string key,
 * a lifetime and a delegate that calls the source. Keys start with the database identity, so
 * caches for different databases stay apart. Filtered queries also key on the filter's days and
 * store ids.
 */
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// IKanonikVeri'nin RAM'deki VeriOnbellek ile çevrelenmiş sürümü.
/// Üst katmanlar için şeffaf: aynı sonucu ÖNCE bellekten arar, yoksa
/// kaynaktan çekip ömrü kadar saklar.
///
/// Ömür: referans verisi (ürünler/mağazalar/stok durumu) — 30 dakika;
/// satış/stok hareketi/alış verisi ve özetler — 5 dakika.
/// </summary>
public sealed class KanonikVeriOnbellek : IKanonikVeri
{
    private static readonly TimeSpan SatışÖmür = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RefÖmür = TimeSpan.FromMinutes(30);

    private IKanonikVeri _kaynak;
    private VeriOnbellek _önbellek;
    /// <summary>
    /// Prefix of every key, so data from two databases never shares an entry.
    /// </summary>
    private string _dbKimlik;

    public KanonikVeriOnbellek(IKanonikVeri kaynak, VeriOnbellek önbellek,
                               string dbKimlik)
    {
        _kaynak = kaynak;
        _önbellek = önbellek;
        _dbKimlik = dbKimlik;
    }

    /// <summary>
    /// With no filter the key is identity|name. With a filter it adds both dates at day resolution
    /// and the store ids, sorted and comma-joined, or "*" when the list is null or empty. Store
    /// lists [7,3] and [3,7] both give "3,7", so id order does not split the cache.
    /// </summary>
    private string K(string ad, VeriFiltre f = null)
    {
        if (f == null) return _dbKimlik + "|" + ad;
        string mag = f.MağazaIdleri != null && f.MağazaIdleri.Count > 0
            ? string.Join(",", f.MağazaIdleri.OrderBy(x => x)) : "*";
        return $"{_dbKimlik}|{ad}|{f.Başlangıç:yyyyMMdd}-{f.Bitiş:yyyyMMdd}|{mag}";
    }

    public IReadOnlyList<SatisSatiri> SatışSatırları(VeriFiltre f)
        => _önbellek.Al(K("satis", f), SatışÖmür, () => _kaynak.SatışSatırları(f));
    public IReadOnlyList<Satis> Satışlar(VeriFiltre f)
        => _önbellek.Al(K("satislar", f), SatışÖmür, () => _kaynak.Satışlar(f));
    public IReadOnlyList<StokHareket> StokHareketleri(VeriFiltre f)
        => _önbellek.Al(K("stokhar", f), SatışÖmür, () => _kaynak.StokHareketleri(f));
    /// <summary>
    /// The key is built by hand here because this call takes store ids rather than a filter. The
    /// ids follow the same sort/"*" rule as K, and the key has no date segment.
    /// </summary>
    public IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int> mağazaIdleri)
    {
        string mag = mağazaIdleri != null && mağazaIdleri.Count > 0
            ? string.Join(",", mağazaIdleri.OrderBy(x => x)) : "*";
        return _önbellek.Al(_dbKimlik + "|stokdurum|" + mag, RefÖmür,
                     () => _kaynak.StokDurumu(mağazaIdleri));
    }
    public IReadOnlyDictionary<int, decimal> UrunMaliyetHaritasi()
        => _önbellek.Al(K("urunmaliyet"), RefÖmür, () => _kaynak.UrunMaliyetHaritasi());
    public IReadOnlyList<Urun> Ürünler()
        => _önbellek.Al(K("urunler"), RefÖmür, () => _kaynak.Ürünler());
    /// <summary>
    /// Builds an id-to-product dictionary from the cached Ürünler() list and caches it separately.
    /// If two products share an id, the first one wins. An unknown id returns the default value.
    /// </summary>
    public Urun Urun(int id)
        => _önbellek.Al<IReadOnlyDictionary<int, Urun>>(K("urunmap"), RefÖmür,
                 () => Ürünler().GroupBy(u => u.Id)
                                .ToDictionary(g => g.Key, g => g.First()))
                 .GetValueOrDefault(id);
    public IReadOnlyList<Magaza> Mağazalar()
        => _önbellek.Al(K("magazalar"), RefÖmür, () => _kaynak.Mağazalar());
    public IReadOnlyList<int> MevcutYıllar()
        => _önbellek.Al(K("mevcutyillar"), RefÖmür, () => _kaynak.MevcutYıllar());
    public IReadOnlyList<Kasiyer> Kasiyerler()
        => _önbellek.Al(K("kasiyerler"), RefÖmür, () => _kaynak.Kasiyerler());
    public IReadOnlyList<AlisKalem> AlışKalemleri(VeriFiltre f)
        => _önbellek.Al(K("alis", f), SatışÖmür, () => _kaynak.AlışKalemleri(f));

    // Özet çağrıları da gün çözünürlüğünde anahtarlanır: özetler süzgecin günlerinden hesaplanır,
    // aynı aylardaki başka bir gün aralığının özeti verilmez.
    private string KAy(string ad, VeriFiltre f) => K(ad, f);
    public IReadOnlyList<MagazaAyOzet> MagazaAyOzeti(VeriFiltre f)
        => _önbellek.Al(KAy("ozetMA", f), SatışÖmür, () => _kaynak.MagazaAyOzeti(f));
    public IReadOnlyList<UrunMagazaAyOzet> UrunMagazaAyOzeti(VeriFiltre f)
        => _önbellek.Al(KAy("ozetUMA", f), SatışÖmür, () => _kaynak.UrunMagazaAyOzeti(f));
    public IReadOnlyList<UrunAyOzet> UrunAyOzeti(VeriFiltre f)
        => _önbellek.Al(KAy("ozetUA", f), SatışÖmür, () => _kaynak.UrunAyOzeti(f));
}
