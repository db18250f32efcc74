/*
 * Turns numeric movement type codes into canonical document types: the arrays and constants list
 * the codes for each category, and Çöz matches the same codes in a switch, returning Diğer for any
 * unlisted code.
 */
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Adapters.Melsania;

/// <summary>
/// TBLSTHAR.HareketTipi k → kanonik belge tipi:
/// satış {2, 8, 36, 75}, satış iadesi {4, 37, 10}, alış {1, 7}, üretim {87},
/// sayım {31, 32}, transfer {20}.
/// </summary>
internal static class HareketTipi
{
    public static readonly int[] Satış = { 2, 8, 36, 75 };
    public static readonly int[] Satışİadesi = { 4, 37, 10 };
    public static readonly int[] Alış = { 1, 7 };
    public const int Üretim = 87;
    public const int Transfer = 20;
    public static readonly int[] Sayım = { 31, 32 };
    /// <summary>
    /// Sales codes followed by return codes, giving { 2, 8, 36, 75, 4, 37, 10 }.
    /// </summary>
    public static readonly int[] SatışVeİade = [.. Satış, .. Satışİadesi];

    /// <summary>
    /// The switch writes out its own code literals instead of reading the arrays, so any code
    /// change must be made in both places.
    /// </summary>
    public static BelgeTipi Çöz(int hareketTipId) => hareketTipId switch
    {
        2 or 8 or 36 or 75 => BelgeTipi.Satış,
        4 or 10 or 37 => BelgeTipi.Satışİadesi,
        1 or 7 => BelgeTipi.Alış,
        Üretim => BelgeTipi.Üretim,
        Transfer => BelgeTipi.Transfer,
        31 or 32 => BelgeTipi.Sayım,
        _ => BelgeTipi.Diğer,
    };
}
