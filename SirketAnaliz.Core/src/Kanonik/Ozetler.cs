// Ürün / Mağaza / Ay ve Ürün / Ay özeti. Satış ve iade tutarları KdvliTutar
// olarak, adetler ayrı alanlarda tutulur.

namespace SirketAnaliz.Core.Kanonik;

/// <summary>Tek (ürün, mağaza, satış ayı) özeti — Ürün / Mağazalarda Satışlar.
/// Satış ve iade adet/tutarları ayrı alanlardadır.
/// MaliyetTlHaric ile birlikte TumMaliyetGuvenilir bayrağı taşınır;
/// IskontoTlHaric NON-nullable.</summary>
public sealed record UrunMagazaAyOzet(
    int UrunId, int MagazaId, int Yil, int Ay,
    decimal SatisAdet, KdvliTutar Satis,
    decimal IadeAdet, KdvliTutar Iade,
    decimal MaliyetTlHaric,
    bool TumMaliyetGuvenilir,
    decimal IskontoTlHaric);

/// <summary>Tek (ürün, satış ayı) özeti — ürün × aylık trend.
/// Satış bacağı adet ve KdvliTutar olarak; alış bacağı
/// (AlisAdet TUTAR DEĞİL ADET; AlisNetTlHaric KDV/DOVİZSİZ TL).</summary>
public sealed record UrunAyOzet(
    int UrunId, int Yil, int Ay,
    decimal SatisAdet, KdvliTutar Satis,
    decimal AlisAdet, decimal AlisNetTlHaric);
