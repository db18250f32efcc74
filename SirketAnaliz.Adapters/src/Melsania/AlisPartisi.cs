namespace SirketAnaliz.Adapters.Melsania;

/// <summary>
/// Mal girişi partisi — Miktar / Net / BirimCarpan.
/// </summary>
internal readonly record struct AlisPartisi(
    int    UrunId,
    DateTime Tarih,
    decimal Miktar,
    decimal Net,
    decimal BirimCarpan);
