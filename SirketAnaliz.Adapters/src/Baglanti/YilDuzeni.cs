namespace SirketAnaliz.Adapters.Baglanti;

/// <summary>
/// Otomatik yıl taraması sonucu.
/// </summary>
public sealed record YilDuzeni(
    string                 Strateji,
    string                 Kalip,
    string                 OnerilenDb,
    IReadOnlyList<int>     Yillar);
