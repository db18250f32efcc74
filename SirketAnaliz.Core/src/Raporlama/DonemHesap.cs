/*
 * Turns a period choice into a concrete date range: Ayrıştır maps a loose text key to a
 * DonemSecim, Coz maps that choice to a range through TamAylar, and KısaEtiket gives the matching
 * display label.
 */
namespace SirketAnaliz.Core.Raporlama;

/// <summary>
/// REST/Dashboard dönem seçimi: son N tam ay (içinde bulunulan ay hariç — kısmi ay
/// dışarıda kalır). Başlangıç ve bitiş tarihi birlikte verilirse seçim yok sayılır.
/// </summary>
public static class DonemHesap
{
    public static (DateTime Bas, DateTime Bit) TamAylar(int n, DateTime bugün)
    {
        if (n < 1)
            n = 1;
        // Both ends are anchored to the month before today, so with n = 3 and today anywhere in
        // month M the range runs from the first day of M-3 to the last day of M-1.
        var gecenAy = new DateTime(bugün.Year, bugün.Month, 1).AddMonths(-1);
        var bit = gecenAy.AddMonths(1).AddDays(-1);
        return (gecenAy.AddMonths(-(n - 1)), bit);
    }

    public static (DateTime Bas, DateTime Bit)? Coz(DonemSecim s, DateTime bugün) => s switch
    {
        DonemSecim.Son3Ay => TamAylar(3, bugün),
        DonemSecim.Son6Ay => TamAylar(6, bugün),
        DonemSecim.Son12Ay => TamAylar(12, bugün),
        _ => null,
    };

    /// <summary>
    /// Null, blank or unrecognised keys all fall back to Son3Ay.
    /// </summary>
    public static DonemSecim Ayrıştır(string? anahtar) => anahtar?.Trim().ToLowerInvariant() switch
    {
        "son3ay" or "son3" or "3a" => DonemSecim.Son3Ay,
        "son6ay" or "son6" or "6a" => DonemSecim.Son6Ay,
        "son12ay" or "son12" or "12a" => DonemSecim.Son12Ay,
        "ozel" or "özel" => DonemSecim.Ozel,
        _ => DonemSecim.Son3Ay,
    };

    public static string KısaEtiket(DonemSecim s) => s switch
    {
        DonemSecim.Son3Ay => "Son 3 ay",
        DonemSecim.Son6Ay => "Son 6 ay",
        DonemSecim.Son12Ay => "Son 12 ay",
        _ => "Özel aralık",
    };
}
