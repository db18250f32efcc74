namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// PairBaslat sonucu: başarılıysa özet, değilse aktarıcının kodu.
/// </summary>
public sealed record PairBaslatYanit(bool Ok, string? Kod, PairBaslatOzet? Ozet);
