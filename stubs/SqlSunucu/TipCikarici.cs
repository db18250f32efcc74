// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
namespace SqlSunucu;

/// <summary>Bir SELECT listesinin kolon tiplerini T-SQL ifadelerinden çıkarır: kolon başvurusu → şemada
/// bildirilen tip; COUNT → int, COUNT_BIG → bigint, SUM(decimal(p,s)) → decimal(38,s),
/// CAST(.. AS t) → t, YEAR/MONTH/DAY → int, aritmetik → SQL Server'ın ondalık kuralları vb.
/// Çıkarılamayan kolonun tipi null'dır (oturum değerlerden karar verir).</summary>
internal sealed class TipÇıkarıcı
{
    /// <summary>Kolon tipi bulucu: (niteleyici ya da null, kolon adı) → bildirilen tip.</summary>
    public delegate SqlTip? KolonBulucu(string? niteleyici, string ad);

    private static readonly string[] ListeSonu = ["FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "INTO", "EXCEPT", "INTERSECT", "OPTION"];

    private readonly List<Sözcük> _t;
    private readonly KolonBulucu _kolon;
    private readonly Func<string, SqlTip?> _parametre;
    private int _i;
    private readonly int _son;

    private TipÇıkarıcı(List<Sözcük> t, KolonBulucu kolon, Func<string, SqlTip?> parametre, int baş, int son)
    {
        _t = t; _kolon = kolon; _parametre = parametre; _i = baş; _son = son;
    }

    /// <summary>Dış SELECT'in her kolonu için (tip, adsız mı). Liste '*' içeriyorsa ya da SELECT yoksa null.
    /// Adsız: takma adı olmayan ve düz kolon başvurusu olmayan ifade (SQL Server böyle kolona ad vermez).</summary>
    public static List<(SqlTip? Tip, bool Adsız)>? SeçimTipleri(List<Sözcük> t, KolonBulucu kolon, Func<string, SqlTip?> parametre, int baş = 0, int son = -1)
    {
        if (son < 0) son = t.Count;
        int i = baş;
        while (i < son && !t[i].Anahtar("SELECT")) i = t[i].İşaretMi("(") ? Sözcükleyici.Kapanış(t, i) + 1 : i + 1;
        if (i >= son) return null;
        i++;
        if (i < son && (t[i].Anahtar("DISTINCT") || t[i].Anahtar("ALL"))) i++;
        if (i < son && t[i].Anahtar("TOP"))
        {
            i = t[i + 1].İşaretMi("(") ? Sözcükleyici.Kapanış(t, i + 1) + 1 : i + 2;
            if (i < son && t[i].Anahtar("PERCENT")) i++;
            if (i + 1 < son && t[i].Anahtar("WITH") && t[i + 1].Anahtar("TIES")) i += 2;
        }
        var sonuç = new List<(SqlTip?, bool)>();
        foreach (var (a, b) in Böl(t, i, son, dur: s => ListeSonu.Any(s.Anahtar)))
        {
            if (b - a == 0) return null;
            if (t[b - 1].İşaretMi("*")) return null;
            var ç = new TipÇıkarıcı(t, kolon, parametre, a, b);
            var tip = ç.İfade();
            bool düzKolon = ç._i == b && Enumerable.Range(a, b - a).All(k => (k - a) % 2 == 0 ? t[k].Tür == SözcükTürü.Ad : t[k].İşaretMi("."));
            sonuç.Add((tip, ç._i == b && !düzKolon));
        }
        return sonuç;
    }

    /// <summary>[baş, son) aralığını derinlik 0'daki virgüllerden böler; <paramref name="dur"/> tutan
    /// derinlik 0 sözcüğünde durur.</summary>
    private static List<(int, int)> Böl(List<Sözcük> t, int baş, int son, Func<Sözcük, bool>? dur = null)
    {
        var parçalar = new List<(int, int)>();
        int d = 0, p = baş, i = baş;
        for (; i < son; i++)
        {
            if (t[i].İşaretMi("(")) d++;
            else if (t[i].İşaretMi(")")) d--;
            else if (d == 0 && dur?.Invoke(t[i]) == true) break;
            else if (d == 0 && t[i].İşaretMi(",")) { parçalar.Add((p, i)); p = i + 1; }
        }
        if (i > p || parçalar.Count > 0) parçalar.Add((p, i));
        return parçalar;
    }

    private Sözcük? S(int k = 0) => _i + k < _son ? _t[_i + k] : null;

    private SqlTip? Alt(int a, int b) => a < b ? new TipÇıkarıcı(_t, _kolon, _parametre, a, b).İfade() : null;

    private SqlTip? İfade()
    {
        var tip = Terim();
        while (S() is { } s && (s.İşaretMi("+") || s.İşaretMi("-")))
        {
            _i++;
            tip = Aritmetik(tip, Terim(), s.Değer);
        }
        return tip;
    }

    private SqlTip? Terim()
    {
        var tip = Tekli();
        while (S() is { } s && (s.İşaretMi("*") || s.İşaretMi("/") || s.İşaretMi("%")))
        {
            _i++;
            tip = Aritmetik(tip, Tekli(), s.Değer);
        }
        return tip;
    }

    private SqlTip? Tekli()
    {
        if (S() is { } s && (s.İşaretMi("-") || s.İşaretMi("+"))) { _i++; return Tekli(); }
        return Birincil();
    }

    private SqlTip? Birincil()
    {
        var s = S();
        if (s is null) return null;
        _i++;
        switch (s.Tür)
        {
            case SözcükTürü.Sayı:
                if (s.Değer.Contains('e') || s.Değer.Contains('E')) return SqlTip.Float;
                if (!s.Değer.Contains('.')) return long.TryParse(s.Değer, out var n) && n <= int.MaxValue ? SqlTip.Int : SqlTip.Ondalık(s.Değer.Length, 0);
                var basamak = s.Değer.Replace(".", "").TrimStart('0').Length;
                var ölçek = s.Değer.Length - s.Değer.IndexOf('.') - 1;
                return SqlTip.Ondalık(Math.Max(basamak, ölçek), ölçek);
            case SözcükTürü.Metin: return SqlTip.NVarChar;
            // Every @@ variable other than these two is typed int here, while SQL Server returns
            // some of them, such as @@LANGUAGE, as text.
            case SözcükTürü.Değişken: return s.Değer.ToUpperInvariant() is "@@VERSION" or "@@SERVERNAME" ? SqlTip.NVarChar : SqlTip.Int;
            case SözcükTürü.Parametre: return _parametre(s.Değer);
            case SözcükTürü.İşaret when s.Değer == "(":
            {
                int kap = Math.Min(Sözcükleyici.Kapanış(_t, _i - 1), _son);
                var tip = S()?.Anahtar("SELECT") == true
                    ? SeçimTipleri(_t, _kolon, _parametre, _i, kap) is [var ilk, ..] ? ilk.Tip : null
                    : Alt(_i, kap);
                _i = kap + 1;
                return tip;
            }
            case SözcükTürü.Ad when s.Anahtar("NULL"): return null;
            case SözcükTürü.Ad when s.Anahtar("CASE"):
            {
                int d = 0, then = -1, k = _i;
                for (; k < _son; k++)
                {
                    if (_t[k].Anahtar("CASE")) d++;
                    else if (_t[k].Anahtar("END") && d-- == 0) break;
                    else if (d == 0 && then < 0 && _t[k].Anahtar("THEN")) then = k;
                }
                // The CASE type comes only from the first THEN at depth 0, and ELSE and later
                // branches are ignored, while SQL Server uses the highest-precedence type among
                // all result expressions.
                var tip = then < 0 ? null : Alt(then + 1, k);
                _i = Math.Min(k + 1, _son);
                return tip;
            }
            case SözcükTürü.Ad when S()?.İşaretMi("(") == true && !s.Tırnaklı:
            {
                int aç = _i, kap = Math.Min(Sözcükleyici.Kapanış(_t, aç), _son);
                _i = kap + 1;
                if (s.Anahtar("CAST"))
                {
                    var @as = Enumerable.Range(aç + 1, Math.Max(0, kap - aç - 1)).LastOrDefault(k => _t[k].Anahtar("AS"), -1);
                    return @as < 0 ? null : SqlTip.Çöz(string.Concat(_t.Skip(@as + 1).Take(kap - @as - 1).Select(x => x.Değer)));
                }
                var argümanlar = Böl(_t, aç + 1, kap)
                    .Select(p => _t[p.Item1].Anahtar("DISTINCT") || _t[p.Item1].Anahtar("ALL") ? (p.Item1 + 1, p.Item2) : p)
                    .Select(p => Alt(p.Item1, p.Item2)).ToList();
                return Fonksiyon(s.Değer.ToUpperInvariant(), argümanlar);
            }
            case SözcükTürü.Ad:
            {
                // a.b.c: son parça kolon, ondan önceki niteleyici.
                string? niteleyici = null;
                var ad = s.Değer;
                while (S()?.İşaretMi(".") == true && S(1)?.Tür == SözcükTürü.Ad) { niteleyici = ad; ad = S(1)!.Değer; _i += 2; }
                return _kolon(niteleyici, ad);
            }
            default: return null;
        }
    }

    private static SqlTip? Fonksiyon(string ad, List<SqlTip?> a)
    {
        var ilk = a.FirstOrDefault();
        // DATEADD always gives datetime and COALESCE takes the first argument whose type is known,
        // while SQL Server gives DATEADD the type of its date argument and COALESCE the
        // highest-precedence type among all its arguments.
        return ad switch
        {
            "COUNT" => SqlTip.Int,
            "COUNT_BIG" => SqlTip.BigInt,
            "SUM" => ilk?.Tür switch
            {
                Tür.TinyInt or Tür.SmallInt or Tür.Int or Tür.Bit => SqlTip.Int,
                Tür.Decimal => SqlTip.Ondalık(38, ilk.Ölçek),
                _ => ilk,
            },
            "AVG" => ilk?.Tür switch
            {
                Tür.TinyInt or Tür.SmallInt or Tür.Int or Tür.Bit => SqlTip.Int,
                Tür.Decimal => SqlTip.Ondalık(38, Math.Max(6, (int)ilk.Ölçek)),
                _ => ilk,
            },
            "MIN" or "MAX" or "ISNULL" or "NULLIF" or "ABS" or "ROUND" or "FLOOR" or "CEILING" => ilk,
            "COALESCE" => a.FirstOrDefault(x => x is not null),
            "YEAR" or "MONTH" or "DAY" or "DATEPART" or "DATEDIFF" or "LEN" or "LENGTH" or "CHARINDEX" => SqlTip.Int,
            "DB_NAME" or "UPPER" or "LOWER" or "LTRIM" or "RTRIM" or "TRIM" or "SUBSTRING" or "LEFT" or "RIGHT"
                or "REPLACE" or "CONCAT" => SqlTip.NVarChar,
            "GETDATE" or "SYSDATETIME" or "GETUTCDATE" or "DATEADD" => SqlTip.DateTime,
            _ => null,
        };
    }

    /// <summary>İki işlenenin sonuç tipi; ondalıkta SQL Server'ın hassasiyet/ölçek kuralları (38'de kesilir).</summary>
    private static SqlTip? Aritmetik(SqlTip? a, SqlTip? b, string op)
    {
        if (a is null || b is null) return a ?? b;
        if (a.Tür == Tür.NVarChar && b.Tür == Tür.NVarChar) return SqlTip.NVarChar;
        if (a.Tür == Tür.NVarChar || b.Tür == Tür.NVarChar) return a.Tür == Tür.NVarChar ? b : a;
        if (a.Tür == Tür.Float || b.Tür == Tür.Float) return SqlTip.Float;
        if (a.Tür == Tür.DateTime || b.Tür == Tür.DateTime) return SqlTip.DateTime;
        if (a.Tür == Tür.Decimal || b.Tür == Tür.Decimal)
        {
            var (p1, s1) = Basamak(a);
            var (p2, s2) = Basamak(b);
            int p, s;
            switch (op)
            {
                case "*": p = p1 + p2 + 1; s = s1 + s2; break;
                case "/": s = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + s; break;
                case "%": s = Math.Max(s1, s2); p = Math.Min(p1 - s1, p2 - s2) + s; break;
                default: s = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + s + 1; break;
            }
            if (p > 38) { s = Math.Max(Math.Min(s, 6), s - (p - 38)); p = 38; }
            return SqlTip.Ondalık(p, s);
        }
        return a.Tür == Tür.BigInt || b.Tür == Tür.BigInt ? SqlTip.BigInt : SqlTip.Int;
    }

    private static (int P, int S) Basamak(SqlTip t) => t.Tür switch
    {
        Tür.Decimal => (t.Hassasiyet, t.Ölçek),
        Tür.BigInt => (19, 0),
        Tür.SmallInt => (5, 0),
        Tür.TinyInt => (3, 0),
        Tür.Bit => (1, 0),
        _ => (10, 0),
    };
}
