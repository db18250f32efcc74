// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Text;

namespace SqlSunucu;

/// <summary>Bir T-SQL cümlesini SQLite SQL'ine çevirir. Tam bir T-SQL ayrıştırıcısı değildir; programın
/// cümlelerinin kullandıklarını karşılar: [ad], N'..', dbo. öneki, WITH (NOLOCK), TOP n (→ LIMIT n),
/// COUNT_BIG, ISNULL, LEN, GETDATE, @@VERSION, CAST(.. AS decimal/float/int/datetime/nvarchar),
/// sys.databases/tables/columns ve INFORMATION_SCHEMA.TABLES/COLUMNS (oturumun geçici tablo ve görünümleri).
/// '/' her zaman kesirli bölmedir (SQLite'ta ondalık kolonlar tamsayı olarak da saklanabildiğinden).</summary>
internal static class TsqlÇevirici
{
    private static readonly HashSet<string> Tabloİpuçları = new(StringComparer.OrdinalIgnoreCase)
    { "NOLOCK", "READUNCOMMITTED", "READCOMMITTED", "ROWLOCK", "NOWAIT", "HOLDLOCK", "UPDLOCK", "READPAST", "TABLOCK", "INDEX", "PAGLOCK", "SERIALIZABLE", "REPEATABLEREAD" };

    private static readonly Dictionary<string, string> Katalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys.databases"] = "ss_sys_databases", ["sys.tables"] = "ss_sys_tables", ["sys.columns"] = "ss_sys_columns",
        ["INFORMATION_SCHEMA.TABLES"] = "ss_is_tables", ["INFORMATION_SCHEMA.COLUMNS"] = "ss_is_columns",
    };

    /// <summary>Cümleyi çevirir; <paramref name="sysDb"/> sys.databases kullanıldıysa true olur
    /// (oturum listeyi çalıştırmadan önce klasörden tazeler).</summary>
    public static string Çevir(List<Sözcük> t, out bool sysDb)
    {
        sysDb = false;
        return Çevir(t, 0, t.Count, ref sysDb);
    }

    private static string Çevir(List<Sözcük> t, int baş, int son, ref bool sysDb)
    {
        var sb = new StringBuilder();
        var limitler = new Stack<(int Derinlik, string N)>();
        int derinlik = 0;
        bool seçimBaşı = false;
        void Yaz(string s) => sb.Append(s).Append(' ');
        Sözcük? S(int k) => k < son ? t[k] : null;

        for (int i = baş; i < son; i++)
        {
            var s = t[i];
            bool öncekiSeçim = seçimBaşı;
            seçimBaşı = s.Anahtar("SELECT") || (seçimBaşı && (s.Anahtar("DISTINCT") || s.Anahtar("ALL")));
            if (s.İşaretMi("(")) { derinlik++; Yaz("("); continue; }
            if (s.İşaretMi(")"))
            {
                if (limitler.Count > 0 && limitler.Peek().Derinlik == derinlik) Yaz("LIMIT " + limitler.Pop().N);
                derinlik--; Yaz(")"); continue;
            }
            if (s.Anahtar("TOP") && öncekiSeçim)
            {
                // TOP n / TOP (n) → aynı SELECT'in sonuna LIMIT n.
                string n;
                // For TOP (n) only the first token inside the parentheses becomes the limit, while
                // SQL Server evaluates the whole expression.
                if (S(i + 1)?.İşaretMi("(") == true) { n = S(i + 2)?.Değer ?? "0"; i = Sözcükleyici.Kapanış(t, i + 1); }
                else n = S(++i)?.Değer ?? "0";
                // TOP ... PERCENT is rejected here, while SQL Server accepts it and returns that
                // share of the rows.
                if (S(i + 1)?.Anahtar("PERCENT") == true) throw new TdsHata(102, "TOP ... PERCENT is not supported by this stand-in.", 15);
                limitler.Push((derinlik, n));
                seçimBaşı = false;
                continue;
            }
            if (s.Tür == SözcükTürü.Ad && S(i + 1)?.İşaretMi(".") == true && S(i + 2)?.Tür == SözcükTürü.Ad)
            {
                if (s.AdMı("dbo")) { i++; continue; }
                if (Katalog.TryGetValue(s.Değer + "." + t[i + 2].Değer, out var görünüm))
                {
                    sysDb |= görünüm == "ss_sys_databases";
                    Yaz(görünüm); i += 2; continue;
                }
            }
            if (s.Anahtar("WITH") && S(i + 1)?.İşaretMi("(") == true && S(i + 2) is { } ip && Tabloİpuçları.Contains(ip.Değer))
            {
                // Table hints are dropped here without effect, while SQL Server applies their
                // locking and read behaviour.
                i = Sözcükleyici.Kapanış(t, i + 1); continue;
            }
            if (s.Anahtar("CAST") && S(i + 1)?.İşaretMi("(") == true)
            {
                int kap = Math.Min(Sözcükleyici.Kapanış(t, i + 1), son), d = 0, @as = -1;
                for (int k = i + 2; k < kap && @as < 0; k++)
                {
                    if (t[k].İşaretMi("(")) d++; else if (t[k].İşaretMi(")")) d--;
                    else if (d == 0 && t[k].Anahtar("AS")) @as = k;
                }
                if (@as < 0) throw new TdsHata(102, "Incorrect syntax near 'CAST'.");
                var iç = Çevir(t, i + 2, @as, ref sysDb);
                var tip = SqlTip.Çöz(string.Concat(t.Skip(@as + 1).Take(kap - @as - 1).Select(x => x.Değer)))
                    ?? throw new TdsHata(243, $"Type {t[@as + 1].Değer} is not a defined system type.");
                Yaz(tip.Tür switch
                {
                    Tür.Decimal => $"ROUND(CAST({iç} AS REAL), {tip.Ölçek})",
                    Tür.Float => $"CAST({iç} AS REAL)",
                    Tür.DateTime => $"ss_tarih({iç})",
                    Tür.NVarChar => $"CAST({iç} AS TEXT)",
                    _ => $"CAST({iç} AS INTEGER)",
                });
                i = kap; continue;
            }
            if (s.Tür == SözcükTürü.Ad && !s.Tırnaklı && S(i + 1)?.İşaretMi("(") == true)
            {
                var ad = s.Değer.ToUpperInvariant() switch
                {
                    "ISNULL" => "IFNULL", "COUNT_BIG" => "COUNT", "LEN" => "LENGTH", "SYSDATETIME" => "GETDATE",
                    "GETUTCDATE" => "GETDATE", _ => s.Değer,
                };
                Yaz(ad); continue;
            }
            if (s.Anahtar("CURRENT_TIMESTAMP")) { Yaz("GETDATE()"); continue; }
            switch (s.Tür)
            {
                case SözcükTürü.Değişken:
                    // @@SPID is always 51 and @@SERVERNAME a fixed name here, while SQL Server
                    // returns the current session id and the server's own name.
                    Yaz(s.Değer.ToUpperInvariant() switch
                    {
                        "@@VERSION" => "ss_version()",
                        "@@SPID" => "51",
                        "@@SERVERNAME" => "'SQLSUNUCU'",
                        "@@ROWCOUNT" => "changes()",
                        _ => throw new TdsHata(137, $"Must declare the scalar variable \"{s.Değer}\"."),
                    });
                    break;
                case SözcükTürü.Metin: Yaz("'" + s.Değer.Replace("'", "''") + "'"); break;
                case SözcükTürü.Ad when s.Tırnaklı: Yaz("\"" + s.Değer.Replace("\"", "\"\"") + "\""); break;
                // Division always yields a fraction here, so 7 / 2 gives 3.5, while SQL Server
                // divides two integers to the truncated 3.
                case SözcükTürü.İşaret when s.Değer == "/": Yaz("* 1.0 /"); break;
                default: Yaz(s.Değer); break;
            }
        }
        while (limitler.Count > 0) Yaz("LIMIT " + limitler.Pop().N);
        return sb.ToString().TrimEnd();
    }
}
