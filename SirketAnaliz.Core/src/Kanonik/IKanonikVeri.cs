namespace SirketAnaliz.Core.Kanonik;

/// <summary>Motorların dayandığı tek satış okuma arayüzü.
/// Tüm tutarlar KdvliTutar çifti (hariç/dahil) olarak verilir.</summary>
public interface IKanonikVeri
{
    /// <summary>
    /// Years for which data exists, usable to drive per-year slicing.
    /// </summary>
    IReadOnlyList<int> MevcutYıllar();
    IReadOnlyList<Magaza> Mağazalar();
    IReadOnlyList<Kasiyer> Kasiyerler();

    /// <summary>Kanonik satış SATIRLARI — özet hesapları buradan aggregate eder.</summary>
    IReadOnlyList<SatisSatiri> SatışSatırları(VeriFiltre filtre);

    /// <summary>Fiş düzeyi (belge başına bir satır) satışlar.</summary>
    IReadOnlyList<Satis> Satışlar(VeriFiltre filtre);

    /// <summary>Stok hareketleri.</summary>
    IReadOnlyList<StokHareket> StokHareketleri(VeriFiltre filtre);

    /// <summary>Stok durumu (anlık) — mağaza listesine göre.</summary>
    IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int> mağazaIdleri);

    /// <summary>Ürün bazında maliyet haritası.</summary>
    IReadOnlyDictionary<int, decimal> UrunMaliyetHaritasi();

    Urun Urun(int id);
    IReadOnlyList<Urun> Ürünler();
    IReadOnlyList<AlisKalem> AlışKalemleri(VeriFiltre filtre);

    // --- Özet katmanı ---

    IReadOnlyList<MagazaAyOzet> MagazaAyOzeti(VeriFiltre filtre);
    /// <summary>
    /// Expected to return the same groupings as OzetHesap for the same filter.
    /// </summary>
    IReadOnlyList<UrunMagazaAyOzet> UrunMagazaAyOzeti(VeriFiltre filtre);

    /// <summary>Filtredeki ürün × ay satış ve alış özetlerini döndürür.</summary>
    IReadOnlyList<UrunAyOzet> UrunAyOzeti(VeriFiltre filtre);
}
