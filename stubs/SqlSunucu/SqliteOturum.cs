// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using static SQLitePCL.raw;

namespace SqlSunucu;

/// <summary>Bir cümlenin sonucu: kolonlar ve satırlar (SELECT) ya da yalnız etkilenen satır sayısı.</summary>
internal sealed record Sonuç(IReadOnlyList<(string Ad, SqlTip Tip)>? Kolonlar, IReadOnlyList<object?[]> Satırlar, long Sayı, bool Sayım = true);

/// <summary>Bir TDS oturumunun veritabanı bağlantısı: &lt;klasör&gt;/&lt;AD&gt;.db (master ve diğer sistem
/// veritabanları bellekte boş bir veritabanıdır). T-SQL cümlelerini çevirip SQLite'ta çalıştırır.</summary>
internal sealed class SqliteOturum : IDisposable
{
    private readonly Sunucu _sunucu;
    private readonly SqliteConnection _bağ;
    public string Ad { get; }

    private static readonly HashSet<string> AdOlmayan = new(StringComparer.OrdinalIgnoreCase)
    { "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "GROUP", "ORDER", "HAVING", "UNION", "WITH", "OPTION", "EXCEPT", "INTERSECT" };

    public SqliteOturum(Sunucu sunucu, string ad, string? dosya)
    {
        _sunucu = sunucu;
        Ad = ad;
        // A null file opens a private in-memory database, so whatever one session creates there is
        // lost when it ends and is seen by no other session. SQL Server's master is shared by all
        // sessions.
        _bağ = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya ?? ":memory:", Pooling = false }.ToString());
        _bağ.Open();
        sqlite3_busy_timeout(_bağ.Handle, 10_000);
        _bağ.CreateFunction("DB_NAME", () => Ad);
        _bağ.CreateFunction("ss_version", () => Sunucu.Sürüm);
        _bağ.CreateFunction("GETDATE", () => SqlTip.TarihMetni(DateTime.Now), isDeterministic: false);
        _bağ.CreateFunction("YEAR", (string? s) => (long?)SqlTip.Tarih(s)?.Year, true);
        _bağ.CreateFunction("MONTH", (string? s) => (long?)SqlTip.Tarih(s)?.Month, true);
        _bağ.CreateFunction("DAY", (string? s) => (long?)SqlTip.Tarih(s)?.Day, true);
        _bağ.CreateFunction("ss_tarih", (string? s) => SqlTip.Tarih(s) is { } t ? SqlTip.TarihMetni(t) : null, true);
        _bağ.CreateFunction("ss_tip", (string? tip, long parça) => TipParçası(tip, parça), true);
        const string Tablolar = "FROM main.sqlite_schema t WHERE t.type IN ('table','view') AND t.name NOT LIKE 'sqlite!_%' ESCAPE '!'";
        // Only a few columns of sys.tables and sys.columns are imitated, and every object is
        // reported in schema dbo with schema_id 1.
        Çalıştır($"""
            CREATE TEMP TABLE ss_sys_databases(name nvarchar(128) COLLATE NOCASE, database_id int, state tinyint,
                state_desc nvarchar(60) COLLATE NOCASE, create_date datetime, compatibility_level tinyint,
                collation_name nvarchar(128), is_read_only bit);
            CREATE TEMP VIEW ss_is_tables AS SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA,
                t.name COLLATE NOCASE AS TABLE_NAME, CASE t.type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE {Tablolar};
            CREATE TEMP VIEW ss_is_columns AS SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA,
                t.name COLLATE NOCASE AS TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME, c.cid + 1 AS ORDINAL_POSITION,
                c.dflt_value AS COLUMN_DEFAULT, CASE WHEN c."notnull" = 0 AND c.pk = 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE,
                ss_tip(c.type, 0) AS DATA_TYPE, ss_tip(c.type, 1) AS CHARACTER_MAXIMUM_LENGTH,
                ss_tip(c.type, 2) AS NUMERIC_PRECISION, ss_tip(c.type, 3) AS NUMERIC_SCALE
                FROM main.sqlite_schema t JOIN pragma_table_info(t.name, 'main') c
                WHERE t.type IN ('table','view') AND t.name NOT LIKE 'sqlite!_%' ESCAPE '!';
            CREATE TEMP VIEW ss_sys_tables AS SELECT t.name COLLATE NOCASE AS name, t.rowid AS object_id, 1 AS schema_id,
                'U' AS type, 'USER_TABLE' AS type_desc {Tablolar.Replace("('table','view')", "('table')")};
            CREATE TEMP VIEW ss_sys_columns AS SELECT t.rowid AS object_id, c.name COLLATE NOCASE AS name, c.cid + 1 AS column_id,
                c."notnull" = 0 AND c.pk = 0 AS is_nullable
                FROM main.sqlite_schema t JOIN pragma_table_info(t.name, 'main') c
                WHERE t.type = 'table' AND t.name NOT LIKE 'sqlite!_%' ESCAPE '!';
            """);
    }

    private void Çalıştır(string sql, params (string, object?)[] p)
    {
        using var k = _bağ.CreateCommand();
        k.CommandText = sql;
        foreach (var (ad, v) in p) k.Parameters.AddWithValue(ad, v ?? DBNull.Value);
        k.ExecuteNonQuery();
    }

    /// <summary>INFORMATION_SCHEMA.COLUMNS için bildirilen tipin parçası: 0 ad (decimal, nvarchar...),
    /// 1 karakter uzunluğu, 2 hassasiyet, 3 ölçek.</summary>
    private static object? TipParçası(string? tip, long parça)
    {
        var t = SqlTip.Çöz(tip);
        var kök = Regex.Match(tip ?? "", @"^\s*(\w+)").Groups[1].Value.ToLowerInvariant();
        return parça switch
        {
            0 => kök,
            1 => t?.Tür == Tür.NVarChar ? t.Uzunluk : null,
            2 => t?.Tür switch { Tür.Decimal => t.Hassasiyet, Tür.Int => 10, Tür.BigInt => 19, Tür.SmallInt => 5, Tür.TinyInt => 3, Tür.Float => 53, _ => null },
            3 => t?.Tür switch { Tür.Decimal => t.Ölçek, Tür.Int or Tür.BigInt or Tür.SmallInt or Tür.TinyInt => 0, _ => null },
            _ => null,
        };
    }

    /// <summary>sys.databases: dört sistem veritabanı (1-4) ve klasördeki .db dosyaları (5...).</summary>
    private void SysDbTazele()
    {
        Çalıştır("DELETE FROM ss_sys_databases");
        var adlar = Sunucu.SistemVeritabanları.Concat(_sunucu.Veritabanları()).ToList();
        // Every database reports ONLINE, compatibility level 150, one fixed create_date and
        // read-write, and its database_id is its position in this list at each refresh. SQL Server
        // reports real values and fixes ids at creation.
        for (int i = 0; i < adlar.Count; i++)
            Çalıştır("INSERT INTO ss_sys_databases VALUES (@a, @i, 0, 'ONLINE', @t, 150, 'SQL_Latin1_General_CP1_CI_AS', 0)",
                ("@a", adlar[i]), ("@i", i + 1), ("@t", SqlTip.TarihMetni(new DateTime(2025, 1, 1))));
    }

    /// <summary>Toplu işin cümlelerini sırayla çalıştırır; her cümle bir <see cref="Sonuç"/> verir.
    /// Hata <see cref="TdsHata"/> olarak o cümlenin sırasında fırlar.</summary>
    public IEnumerable<Sonuç> Yürüt(string sql, IReadOnlyDictionary<string, object?> parametreler)
    {
        foreach (var cümle in Sözcükleyici.Böl(Sözcükleyici.Ayır(sql)))
        {
            if (cümle[0].Anahtar("SET"))
            {
                // SET statements are accepted but not run, so SET @x = 1 assigns nothing, unlike
                // SQL Server.
                yield return new Sonuç(null, [], 0, Sayım: false);
                continue;
            }
            var çeviri = TsqlÇevirici.Çevir(cümle, out var sysDb);
            if (sysDb) SysDbTazele();
            yield return Cümle(cümle, çeviri, parametreler);
        }
    }

    private Sonuç Cümle(List<Sözcük> cümle, string sql, IReadOnlyDictionary<string, object?> parametreler)
    {
        var db = _bağ.Handle!;
        if (sqlite3_prepare_v2(db, sql, out sqlite3_stmt st) != SQLITE_OK)
        {
            st?.Dispose();
            throw Hata(sqlite3_errmsg(db).utf8_to_string());
        }
        using (st)
        {
            for (int i = 1; i <= sqlite3_bind_parameter_count(st); i++)
            {
                var ad = sqlite3_bind_parameter_name(st, i).utf8_to_string() ?? "";
                if (!parametreler.TryGetValue(ad.TrimStart('@', ':', '$'), out var v))
                    throw new TdsHata(137, $"Must declare the scalar variable \"{ad}\".", 15, 2);
                // Decimal parameters are bound as double, so values beyond about 15 significant
                // digits lose precision, whereas SQL Server keeps them exact.
                var rc = v switch
                {
                    null => sqlite3_bind_null(st, i),
                    long or int or short or byte or bool => sqlite3_bind_int64(st, i, Convert.ToInt64(v)),
                    double d => sqlite3_bind_double(st, i, d),
                    decimal m => sqlite3_bind_double(st, i, (double)m),
                    DateTime t => sqlite3_bind_text(st, i, SqlTip.TarihMetni(t)),
                    byte[] b => sqlite3_bind_blob(st, i, b),
                    _ => sqlite3_bind_text(st, i, Convert.ToString(v, CultureInfo.InvariantCulture)),
                };
                if (rc != SQLITE_OK) throw Hata(sqlite3_errmsg(db).utf8_to_string());
            }
            int n = sqlite3_column_count(st);
            var satırlar = new List<object?[]>();
            int adım;
            while ((adım = sqlite3_step(st)) == SQLITE_ROW)
            {
                var satır = new object?[n];
                for (int i = 0; i < n; i++)
                    satır[i] = sqlite3_column_type(st, i) switch
                    {
                        SQLITE_INTEGER => sqlite3_column_int64(st, i),
                        SQLITE_FLOAT => sqlite3_column_double(st, i),
                        SQLITE_TEXT => sqlite3_column_text(st, i).utf8_to_string(),
                        SQLITE_BLOB => sqlite3_column_blob(st, i).ToArray(),
                        _ => null,
                    };
                satırlar.Add(satır);
            }
            if (adım != SQLITE_DONE) throw Hata(sqlite3_errmsg(db).utf8_to_string());
            // sqlite3_changes counts only the last INSERT, UPDATE or DELETE, so a statement such
            // as CREATE TABLE repeats the previous count, where SQL Server sends none.
            if (n == 0) return new Sonuç(null, [], sqlite3_changes(db));

            var çıkarılan = TipÇıkarıcı.SeçimTipleri(cümle, KolonBulucu(cümle),
                ad => parametreler.TryGetValue(ad.TrimStart('@'), out var v) ? SqlTip.Değerden(v) : null);
            if (çıkarılan?.Count != n) çıkarılan = null;
            var kolonlar = new List<(string, SqlTip)>(n);
            for (int i = 0; i < n; i++)
            {
                var tip = SqlTip.Çöz(sqlite3_column_decltype(st, i).utf8_to_string()) ?? çıkarılan?[i].Tip
                    ?? SqlTip.Değerlerden(satırlar.Select(r => r[i]));
                if (tip.Tür == Tür.NVarChar && tip.Uzunluk >= 0)
                {
                    var enUzun = satırlar.Select(r => (r[i] as string)?.Length ?? 0).DefaultIfEmpty(0).Max();
                    if (enUzun > tip.Uzunluk) tip = tip with { Uzunluk = enUzun > 4000 ? -1 : 4000 };
                }
                var ad = çıkarılan?[i].Adsız == true ? "" : sqlite3_column_name(st, i).utf8_to_string() ?? "";
                kolonlar.Add((ad, tip));
            }
            return new Sonuç(kolonlar, satırlar, satırlar.Count);
        }
    }

    /// <summary>Cümledeki FROM/JOIN tablolarından ve takma adlarından kolon tipi bulucu.</summary>
    private TipÇıkarıcı.KolonBulucu KolonBulucu(List<Sözcük> t)
    {
        var takma = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (!(t[i].Anahtar("FROM") || t[i].Anahtar("JOIN")) || t[i + 1].Tür != SözcükTürü.Ad) continue;
            int j = i + 1;
            while (j + 2 < t.Count && t[j + 1].İşaretMi(".") && t[j + 2].Tür == SözcükTürü.Ad) j += 2;
            var tablo = t[j].Değer;
            takma[tablo] = tablo;
            int k = j + 1;
            if (k < t.Count && t[k].Anahtar("AS")) k++;
            if (k < t.Count && t[k].Tür == SözcükTürü.Ad && !AdOlmayan.Contains(t[k].Değer)) takma[t[k].Değer] = tablo;
        }
        var önbellek = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> Kolonlar(string tablo)
        {
            if (önbellek.TryGetValue(tablo, out var k)) return k;
            k = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var c = _bağ.CreateCommand();
            c.CommandText = "SELECT name, type FROM pragma_table_info(@t)";
            c.Parameters.AddWithValue("@t", tablo);
            using var r = c.ExecuteReader();
            while (r.Read()) k[r.GetString(0)] = r.GetString(1);
            return önbellek[tablo] = k;
        }
        return (niteleyici, ad) =>
        {
            var adaylar = niteleyici is null ? takma.Values.Distinct()
                : takma.TryGetValue(niteleyici, out var tb) ? [tb] : [];
            foreach (var tablo in adaylar)
                if (Kolonlar(tablo).TryGetValue(ad, out var tip)) return SqlTip.Çöz(tip);
            return null;
        };
    }

    /// <summary>SQLite hata metnini SQL Server'ın numaralarına yaklaştırır.</summary>
    private static TdsHata Hata(string? m)
    {
        m ??= "unknown SQLite error";
        Match e;
        if ((e = Regex.Match(m, @"^no such table: (?:\w+\.)?(.+)$")).Success) return new TdsHata(208, $"Invalid object name '{e.Groups[1].Value}'.");
        if ((e = Regex.Match(m, @"^no such column: (.+)$")).Success) return new TdsHata(207, $"Invalid column name '{e.Groups[1].Value}'.");
        if ((e = Regex.Match(m, @"^no such function: (.+)$")).Success) return new TdsHata(195, $"'{e.Groups[1].Value}' is not a recognized built-in function name.", 15);
        if ((e = Regex.Match(m, "near \"(.*)\": syntax error")).Success) return new TdsHata(102, $"Incorrect syntax near '{e.Groups[1].Value}'.", 15);
        // Any other SQLite message goes out as error 50000 with SQLite's text, not under the
        // number SQL Server would use.
        return new TdsHata(50000, m);
    }

    public void Dispose() => _bağ.Dispose();
}
