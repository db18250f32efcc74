/*
 * Storage contract for a snapshot. Metadata, reference lists and canonical sales, purchase and
 * stock records are written in bulk through the Yaz methods and read back, and the record readers
 * take an optional filter or store id list that defaults to null. It extends IDisposable, so
 * whoever creates a store disposes it when done.
 */
namespace SirketAnaliz.Core.Snapshot;

using SirketAnaliz.Core.Kanonik;

/// <summary>Snapshot deposu: kanonik veri yazılır/okunur; özet tabloları depoda hesaplanır.</summary>
public interface ISnapshotDepo : IDisposable
{
    SnapshotMeta MetaOku();
    void MetaYaz(SnapshotMeta meta);

    void MagazalariYaz(IEnumerable<Magaza> kayitlar);
    void UrunleriYaz(IEnumerable<Urun> kayitlar);
    void KasiyerleriYaz(IEnumerable<Kasiyer> kayitlar);
    void SatislariYaz(IEnumerable<Satis> kayitlar);
    void SatisSatirlariYaz(IEnumerable<SatisSatiri> kayitlar);
    void AlisKalemleriYaz(IEnumerable<AlisKalem> kayitlar);
    void StokDurumuYaz(IEnumerable<StokDurum> kayitlar);

    IReadOnlyList<Magaza> Magazalar();
    IReadOnlyList<Urun> Urunler();
    IReadOnlyList<Kasiyer> Kasiyerler();
    IReadOnlyList<Satis> Satislar(VeriFiltre filtre = null);
    IReadOnlyList<SatisSatiri> SatisSatirlari(VeriFiltre filtre = null);
    IReadOnlyList<AlisKalem> AlisKalemleri(VeriFiltre filtre = null);
    IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int> magazaIdleri = null);

    // --- Özet tabloları ---
    void OzetleriHesapla();
    /// <summary>
    /// These read back the summary tables kept in the store, which OzetleriHesapla computes there,
    /// for the given filter.
    /// </summary>
    IReadOnlyList<MagazaAyOzet> OzetMagazaAyi(VeriFiltre filtre);
    IReadOnlyList<UrunMagazaAyOzet> OzetUrunMagazaAyi(VeriFiltre filtre);
    IReadOnlyList<UrunAyOzet> OzetUrunAyi(VeriFiltre filtre);
}
