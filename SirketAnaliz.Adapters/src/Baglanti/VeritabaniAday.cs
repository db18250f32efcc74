namespace SirketAnaliz.Adapters.Baglanti;

/// <summary>
/// Veritabanı keşif aday DTO.
/// </summary>
public sealed record VeritabaniAday(string Ad, bool ErpMi, string? ErpAdı);
