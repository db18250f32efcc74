// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlSunucu;

internal enum Tür { TinyInt, SmallInt, Int, BigInt, Bit, Float, Decimal, DateTime, NVarChar }

/// <summary>Bir sonuç kolonunun SQL Server tipi: TDS kolon bilgisi (TYPE_INFO) ve değer yazımı.
/// <see cref="Uzunluk"/> NVarChar için karakter sayısıdır (-1: max).</summary>
internal sealed record SqlTip(Tür Tür, byte Hassasiyet = 0, byte Ölçek = 0, int Uzunluk = 4000)
{
    public static readonly SqlTip Int = new(Tür.Int), BigInt = new(Tür.BigInt), Bit = new(Tür.Bit),
        Float = new(Tür.Float), DateTime = new(Tür.DateTime), NVarChar = new(Tür.NVarChar);

    /// <summary>SQL_Latin1_General_CP1_CI_AS harmanlaması (LCID 0x0409, CI/AS, sıralama 52).</summary>
    public static readonly byte[] Harmanlama = [0x09, 0x04, 0xD0, 0x00, 0x34];

    /// <summary>
    /// Out-of-range precision and scale are clamped, so decimal(50,40) becomes decimal(38,38),
    /// where SQL Server rejects the declaration.
    /// </summary>
    public static SqlTip Ondalık(int p, int s) => new(Tür.Decimal, (byte)Math.Clamp(p, 1, 38), (byte)Math.Clamp(s, 0, Math.Clamp(p, 1, 38)));

    /// <summary>"decimal(18,4)", "nvarchar(100)", "datetime" gibi bir SQL Server tip adını çözer;
    /// tanınmayan adda null.</summary>
    public static SqlTip? Çöz(string? ad)
    {
        if (string.IsNullOrWhiteSpace(ad)) return null;
        ad = ad.Trim().ToLowerInvariant();
        var ay = ad.IndexOf('(');
        var kök = (ay < 0 ? ad : ad[..ay]).Trim();
        var arg = ay < 0 ? [] : ad[(ay + 1)..].TrimEnd(')', ' ').Split(',', StringSplitOptions.TrimEntries);
        int Arg(int i, int varsayılan) => i < arg.Length && int.TryParse(arg[i], out var v) ? v : varsayılan;
        // Several SQL Server types are folded together here: real becomes an 8-byte float, money
        // and smallmoney become decimal(19,4) and decimal(10,4), date, datetime2 and smalldatetime
        // become datetime, and uniqueidentifier, char, varchar, text and xml become nvarchar. SQL
        // Server keeps each as its own type.
        return kök switch
        {
            "int" or "integer" => Int,
            "bigint" => BigInt,
            "smallint" => new SqlTip(Tür.SmallInt),
            "tinyint" => new SqlTip(Tür.TinyInt),
            "bit" or "boolean" => Bit,
            "float" or "real" or "double" => Float,
            "decimal" or "numeric" or "dec" => Ondalık(Arg(0, 18), Arg(1, 0)),
            "money" => Ondalık(19, 4),
            "smallmoney" => Ondalık(10, 4),
            "datetime" or "datetime2" or "smalldatetime" or "date" => DateTime,
            "nvarchar" or "varchar" or "nchar" or "char" or "sysname" or "uniqueidentifier" or "text" or "ntext" or "xml"
                => new SqlTip(Tür.NVarChar, Uzunluk: arg.Length > 0 && arg[0] == "max" ? -1 : Arg(0, kök is "text" or "ntext" or "xml" ? -1 : kök == "sysname" ? 128 : 4000)),
            _ => null,
        };
    }

    /// <summary>Tip bilinmediğinde kolonun değerlerinden karar: hep tamsayı → int/bigint, kesirli → float,
    /// metin → nvarchar; hep NULL → int (SQL Server'da NULL sabitinin tipi).</summary>
    public static SqlTip Değerlerden(IEnumerable<object?> değerler)
    {
        SqlTip tip = Int;
        foreach (var v in değerler)
        {
            switch (v)
            {
                case long l when l is < int.MinValue or > int.MaxValue: if (tip == Int) tip = BigInt; break;
                case long: break;
                case double: if (tip.Tür is Tür.Int or Tür.BigInt) tip = Float; break;
                case null: break;
                default: return NVarChar;
            }
        }
        return tip;
    }

    /// <summary>Bir RPC parametre değerinin tipi (SqlClient'ın gönderdiği CLR değerinden).</summary>
    public static SqlTip? Değerden(object? v) => v switch
    {
        int => Int,
        long => BigInt,
        short => new SqlTip(Tür.SmallInt),
        byte => new SqlTip(Tür.TinyInt),
        bool => Bit,
        double => Float,
        decimal d => Ondalık(38, d.Scale),
        System.DateTime => DateTime,
        string => NVarChar,
        _ => null,
    };

    private bool Plp => Tür == Tür.NVarChar && (Uzunluk < 0 || Uzunluk > 4000);
    private int OndalıkBoy => Hassasiyet <= 9 ? 5 : Hassasiyet <= 19 ? 9 : Hassasiyet <= 28 ? 13 : 17;

    /// <summary>COLMETADATA içindeki TYPE_INFO.</summary>
    public void BilgiYaz(BinaryWriter w)
    {
        switch (Tür)
        {
            case Tür.TinyInt: w.Write((byte)0x26); w.Write((byte)1); break;
            case Tür.SmallInt: w.Write((byte)0x26); w.Write((byte)2); break;
            case Tür.Int: w.Write((byte)0x26); w.Write((byte)4); break;
            case Tür.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
            case Tür.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
            case Tür.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
            case Tür.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
            case Tür.Decimal: w.Write((byte)0x6A); w.Write((byte)OndalıkBoy); w.Write(Hassasiyet); w.Write(Ölçek); break;
            case Tür.NVarChar:
                w.Write((byte)0xE7); w.Write(Plp ? (ushort)0xFFFF : (ushort)(Uzunluk * 2)); w.Write(Harmanlama); break;
        }
    }

    /// <summary>ROW içindeki değer; SQLite değeri (long, double, string, byte[], null) bu tipe çevrilir.</summary>
    public void DeğerYaz(BinaryWriter w, object? v)
    {
        if (v is null)
        {
            if (Tür != Tür.NVarChar) w.Write((byte)0);
            else if (Plp) w.Write(ulong.MaxValue);
            else w.Write((ushort)0xFFFF);
            return;
        }
        try
        {
            switch (Tür)
            {
                // Unlike the smallint and int cases, this cast is not checked, so in an unchecked
                // build 300 is sent as 44, where SQL Server raises an arithmetic overflow error.
                case Tür.TinyInt: w.Write((byte)1); w.Write((byte)Tamsayı(v)); break;
                case Tür.SmallInt: w.Write((byte)2); w.Write(checked((short)Tamsayı(v))); break;
                case Tür.Int: w.Write((byte)4); w.Write(checked((int)Tamsayı(v))); break;
                case Tür.BigInt: w.Write((byte)8); w.Write(Tamsayı(v)); break;
                // Any string but "1" or "true" gives 0, so 'abc' is sent as 0, where SQL Server
                // fails the conversion.
                case Tür.Bit: w.Write((byte)1); w.Write((byte)(v is string s ? (s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Tamsayı(v) != 0 ? 1 : 0)); break;
                case Tür.Float: w.Write((byte)8); w.Write(v is string fs ? double.Parse(fs, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
                case Tür.DateTime:
                    var t = Tarih(v) ?? throw new FormatException();
                    var gün = (t.Date - new System.DateTime(1900, 1, 1)).Days;
                    var tık = (long)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (tık >= 300L * 86400) { gün++; tık = 0; }
                    w.Write((byte)8); w.Write(gün); w.Write((uint)tık); break;
                case Tür.Decimal: OndalıkYaz(w, v); break;
                case Tür.NVarChar:
                    var b = Encoding.Unicode.GetBytes(v switch
                    {
                        double d => d.ToString("R", CultureInfo.InvariantCulture),
                        byte[] y => Convert.ToHexString(y),
                        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
                    });
                    if (!Plp) { w.Write((ushort)b.Length); w.Write(b); }
                    else { w.Write((ulong)b.Length); if (b.Length > 0) { w.Write(b.Length); w.Write(b); } w.Write(0); }
                    break;
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new TdsHata(245, $"Conversion failed when converting the value '{v}' to data type {Ad}.");
        }
    }

    private void OndalıkYaz(BinaryWriter w, object v)
    {
        decimal d = v switch
        {
            long l => l,
            // En kısa geri dönüşlü yazım: REAL 123456789012.3456 aynen 123456789012.3456 olur.
            double f => decimal.Parse(f.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture),
            string s => decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
            _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
        };
        var r = Math.Round(Math.Abs(d), Math.Min((int)Ölçek, 28), MidpointRounding.AwayFromZero);
        var bits = decimal.GetBits(r);
        var büyüklük = (BigInteger)(uint)bits[0] | ((BigInteger)(uint)bits[1] << 32) | ((BigInteger)(uint)bits[2] << 64);
        büyüklük *= BigInteger.Pow(10, Ölçek - ((bits[3] >> 16) & 0xFF));
        var bayt = new byte[OndalıkBoy - 1];
        var ham = büyüklük.ToByteArray(isUnsigned: true);
        // Overflow is judged by storage bytes, not by precision: for decimal(5,2), 12345.67 gives
        // 1234567, which fits the 4 bytes and is sent, where SQL Server reports an arithmetic
        // overflow.
        if (ham.Length > bayt.Length) throw new OverflowException();
        ham.CopyTo(bayt, 0);
        w.Write((byte)OndalıkBoy); w.Write((byte)(d < 0 && büyüklük != 0 ? 0 : 1)); w.Write(bayt);
    }

    private static long Tamsayı(object v) => v switch
    {
        long l => l,
        double d => checked((long)Math.Truncate(d)),
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
            : checked((long)Math.Truncate(decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture))),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
    };

    private static readonly string[] TarihBiçimleri =
    [
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm",
    ];

    /// <summary>SQLite'ta metin olarak saklanan tarihi okur ("yyyy-MM-dd HH:mm:ss.fff" ve yakın biçimler).</summary>
    public static System.DateTime? Tarih(object? v) => v switch
    {
        null => null,
        System.DateTime t => t,
        string s when System.DateTime.TryParseExact(s.Trim(), TarihBiçimleri, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) => t,
        string s when System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) => t,
        _ => throw new FormatException(),
    };

    /// <summary>Tarihin SQLite'ta saklandığı ve parametre olarak bağlandığı metin biçimi.</summary>
    public static string TarihMetni(System.DateTime t) =>
        t.ToString(t.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public string Ad => Tür switch
    {
        Tür.Decimal => $"decimal({Hassasiyet},{Ölçek})",
        Tür.NVarChar => "nvarchar",
        _ => Tür.ToString().ToLowerInvariant(),
    };
}
