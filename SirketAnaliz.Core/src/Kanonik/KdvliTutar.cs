/*
 * Holds one amount both without and with KDV, so sums keep both forms and the tax part is derived
 * rather than stored.
 */
namespace SirketAnaliz.Core.Kanonik;

/// <summary>
/// KDV-hariç/dahil tutar çifti.
/// </summary>
public readonly record struct KdvliTutar(decimal Hariç, decimal Dahil)
{
    public static readonly KdvliTutar Sıfır = new(0m, 0m);
    /// <summary>
    /// Derived from the pair, e.g. Hariç 100 and Dahil 120 give 20.
    /// </summary>
    public decimal Kdv => Dahil - Hariç;
    public decimal Seç(bool kdvDahil) => kdvDahil ? Dahil : Hariç;
    /// <summary>
    /// Adds each side on its own, e.g. (100, 120) + (50, 60) gives (150, 180), whose Kdv is 30.
    /// </summary>
    public static KdvliTutar operator +(KdvliTutar a, KdvliTutar b)
        => new(a.Hariç + b.Hariç, a.Dahil + b.Dahil);
}
