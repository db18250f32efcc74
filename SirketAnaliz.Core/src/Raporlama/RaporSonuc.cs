namespace SirketAnaliz.Core.Raporlama;

/// <summary>
/// Bir raporun yürütülmesiyle üretilen yapısal çıktı.
/// </summary>
public sealed record RaporSonuc(
    IReadOnlyList<RaporKolon> Kolonlar,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Satırlar,
    IReadOnlyList<OzetKart> Özet,
    GrafikSpec Grafik,
    HeroSpec? Hero = null,
    IReadOnlyList<decimal>? Sparkline = null,
    bool Guvenilir = false,
    IReadOnlyList<string>? Notlar = null);

/// <summary>
/// Değer is the required display text; the numeric Rakam and its Birim are optional, and Isaret
/// falls back to İşaret.Nötr when omitted.
/// </summary>
public sealed record OzetKart(string Etiket, string Değer, string? Vurgu = null, decimal? Rakam = null, string? Birim = null, İşaret Isaret = İşaret.Nötr);

/// <summary>Top-of-page hierarchy: tek en kritik sayı + bu sayının etrafında bir cümle.</summary>
public sealed record HeroSpec(decimal Rakam, İşaret Isaret, string Alt, string? Birim = null, string? Narrative = null, İşaret NarrativeIsaret = İşaret.Nötr);

/// <summary>
/// Veri uses the same string-keyed row shape as RaporSonuc.Satırlar; only Tip is required.
/// </summary>
public sealed record GrafikSpec(GrafikTipi Tip, string? XAnahtar = null, string? YAnahtar = null,
    IReadOnlyList<IReadOnlyDictionary<string, object?>>? Veri = null);
