namespace SirketAnaliz.Core.Kanonik;

/// <summary>
/// KDV-hariç/dahil tutar çifti.
/// </summary>
public readonly record struct KdvliTutar(decimal HariÇ, decimal Dahil)
{
    public static readonly KdvliTutar Sıfır = new(0m, 0m);
    /// <summary>
    /// Example: Hariç 100, Dahil 120 gives Kdv 20.
    /// </summary>
    public decimal Kdv => Dahil - HariÇ;
    public decimal Seç(bool kdvDahil) => kdvDahil ? Dahil : HariÇ;
    /// <summary>
    /// Each side is summed separately.
    /// </summary>
    public static KdvliTutar operator +(KdvliTutar a, KdvliTutar b)
        => new(a.HariÇ + b.HariÇ, a.Dahil + b.Dahil);
}
