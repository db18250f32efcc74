/*
 * Reads a loosely typed request parameter dictionary into a VeriFiltre. Filtre takes dates through
 * Tarih, the store list through Mağazalar and the VAT flag through KdvDahil, and asks DonemHesap
 * for any missing date end. Sayı converts mixed numeric values and TR money text to decimal,
 * returning null instead of throwing on bad input.
 */
using System.Globalization;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Core.Raporlama;

/// <summary>
/// REST gövdesindeki parametre sözlüğünü sağlam çözümler:
/// tarih TR/ISO ayrıştırma, para birimi temizleme,
/// boş/geçersiz aralıkta 3 aylık dönem.
/// </summary>
public static class Parametre
{
    /// <summary>
    /// Keys looked up in the parameter dictionary; a missing key yields null through
    /// GetValueOrDefault.
    /// </summary>
    public const string Bas = "bas";
    public const string Bit = "bit";
    public const string Magazalar = "magazalar";
    public const string Kdv = "kdv";
    public const string Donem = "donem";

    public static VeriFiltre Filtre(IReadOnlyDictionary<string, object?> p)
    {
        var bas = Tarih(p.GetValueOrDefault(Bas));
        var bit = Tarih(p.GetValueOrDefault(Bit));

        DateTime bitiş, başlangıç;
        if (bas is not null && bit is not null)
        {
            başlangıç = bas.Value;
            bitiş = bit.Value;
        }
        else
        {
            // A missing, unknown or "ozel" period key leaves Coz with null, so the last three full
            // months are used; a single given date still overrides its own end.
            var dönem = DonemHesap.Coz(
                DonemHesap.Ayrıştır(p.GetValueOrDefault(Donem)?.ToString()),
                DateTime.Today) ?? DonemHesap.TamAylar(3, DateTime.Today);
            başlangıç = bas ?? dönem.Bas;
            bitiş = bit ?? dönem.Bit;
        }

        if (bitiş < başlangıç)                       // ters aralık: yer değiştir veya 3 aya dön
        {
            // Ends more than 732 days apart in the wrong order are replaced by the default range,
            // while closer ones are simply swapped.
            if ((başlangıç - bitiş).TotalDays > 366 * 2)
            {
                var dönem = DonemHesap.TamAylar(3, DateTime.Today);
                başlangıç = dönem.Bas; bitiş = dönem.Bit;
            }
            else (başlangıç, bitiş) = (bitiş, başlangıç);
        }

        return new VeriFiltre(
            başlangıç.Date,
            bitiş.Date,
            Mağazalar(p.GetValueOrDefault(Magazalar)),
            KdvDahil(p.GetValueOrDefault(Kdv)));
    }

    /// <summary>YYYY-AA-GG, yerel kültür biçimi, ISO zaman damgası, DateTime veya DateTimeOffset kabul eder; geçersizde null.</summary>
    public static DateTime? Tarih(object? v) => v switch
    {
        null => null,
        DateTime t => t,
        DateTimeOffset o => o.DateTime,
        string s when DateTime.TryParse(s, out var b) => b,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var a) => a,
        _ => null,
    };

    /// <summary>Sayıyı güvenle çözümler: "12.50", 12.5M, "1 234.5" yanında TR para metni
    /// "1.250,50 TL", "-490,50 kr", "%12,5" da doğru okunur.
    /// Son ayırıcı (',' veya '.') ondalık sayılır; diğerleri binlik ayracıdır; para
    /// sembolü, yüzde ve boşluklar atılır.</summary>
    public static decimal? Sayı(object? v) => v switch
    {
        null => null,
        decimal d => d,
        double d => (decimal)d,
        int i => i,
        long l => l,
        string s => SayıAyrıştır(s),
        _ => null,
    };

    private static decimal? SayıAyrıştır(string s)
    {
        s = s.Trim();
        if (s.Length == 0)
            return null;
        // Only a minus at the very start counts; SadeceRakam strips it, so it is added back below.
        bool negatif = s.StartsWith('-');                 // işareti de sakla
        // The last comma or dot splits whole from fraction and every non-digit is dropped, so
        // "1.250,50 TL" becomes "1250.50" and "%12,5" becomes "12.5".
        int son = Math.Max(s.LastIndexOf(','), s.LastIndexOf('.'));
        string tam = son < 0
            ? SadeceRakam(s)
            : SadeceRakam(s[..son]) + "." + SadeceRakam(s[(son + 1)..]);
        // Input with no digits ends up as "" or ".", which TryParse rejects, giving null.
        if (negatif && tam.Length > 0 && tam != ".")
            tam = "-" + tam;
        return decimal.TryParse(tam,
                   NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                   CultureInfo.InvariantCulture, out var r) ? r : null;
    }

    private static string SadeceRakam(string p) => new string(p.Where(char.IsAsciiDigit).ToArray());

    public static bool KdvDahil(object? v) => v switch
    {
        bool b => b,
        string s => s.Equals("dahil", StringComparison.OrdinalIgnoreCase) || s == "1" ||
                    s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    public static IReadOnlyList<int>? Mağazalar(object? v)
    {
        if (v is null)
            return null;
        // Typed integer sequences skip per-element parsing; an empty one still yields null, the
        // same as no value.
        if (v is System.Collections.Generic.IEnumerable<int> d)
            return d.ToList() is { Count: > 0 } l ? l : null;
        // Strings are enumerable as chars, so they are rejected here; other sequences are parsed
        // element by element and non-numeric entries are skipped.
        if (v is not System.Collections.IEnumerable e || e is string)
            return null;
        var liste = new System.Collections.Generic.List<int>();
        foreach (var x in e)
            if (x is not null && int.TryParse(x.ToString(), out var n))
                liste.Add(n);
        return liste.Count > 0 ? liste : null;
    }
}
