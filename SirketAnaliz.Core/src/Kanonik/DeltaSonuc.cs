/*
 * Carries five read-only record lists and one UTC timestamp together as a single returned value.
 */
namespace SirketAnaliz.Core.Kanonik;

public sealed record DeltaSonuc(
    IReadOnlyList<Satis> Satışlar,
    IReadOnlyList<SatisSatiri> SatışSatırları,
    IReadOnlyList<AlisKalem> AlışKalemleri,
    IReadOnlyList<Urun> Ürünler,
    IReadOnlyList<StokDurum> Stok,
    DateTime YeniWatermarkUtc
);
