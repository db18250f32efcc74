namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>
/// Bir doğrulama kapısının sonucu — geçti/kaldı, sapma oranı, gerekçe.
/// </summary>
public sealed record KapiSonuc(
    bool Geçti,
    string Ad,
    string Detay,
    decimal? Beklenen = null,
    decimal? Bulunan = null,
    double? SapmaYüzde = null);

/// <summary>
/// Tam doğrulama sonucu — 3 kapı + özet.
/// </summary>
public sealed record DogrulamaSonuc(
    string RaporId,
    string Ad,
    int Yıl,
    KapiSonuc Kapı1,
    KapiSonuc Kapı2,
    KapiSonuc Kapı3,
    string GenelDurum);

/// <summary>
/// Melsania ham doğrulama verisi — ciro ve kâr.
/// </summary>
public sealed record MelsaniaGercek(
    decimal? CiroHariç = null,
    decimal? Kâr = null);
