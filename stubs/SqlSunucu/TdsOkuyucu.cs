// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlSunucu;

/// <summary>İstek yükünü okur: RPC parametreleri (ParamMetaData + TYPE_INFO + değer, MS-TDS 2.2.6.6).</summary>
internal sealed class TdsOkuyucu(byte[] v, int konum)
{
    private int _o = konum;

    public int Kalan => v.Length - _o;
    public byte Bak() => v[_o];
    public byte U8() => v[_o++];
    public ushort U16() { var x = BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(_o)); _o += 2; return x; }
    public byte[] Bayt(int n) { var b = v.AsSpan(_o, n).ToArray(); _o += n; return b; }
    public void Atla(int n) => _o += n;
    public string Metin(int karakter) => Encoding.Unicode.GetString(Bayt(karakter * 2));

    /// <summary>ALL_HEADERS bölümünün boyu (TDS 7.2+ SQLBatch ve RPC isteklerinin başında).</summary>
    public static int BaşlıkBoyu(byte[] v) =>
        v.Length >= 4 && BinaryPrimitives.ReadInt32LittleEndian(v) is var n && n >= 4 && n <= v.Length ? n : 0;

    public (string Ad, object? Değer) Parametre()
    {
        var ad = Metin(U8());
        U8(); // durum bayrakları (çıktı parametresi vb.)
        var tip = U8();
        switch (tip)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x6E or 0x24: // INTN BITN FLTN DATETIMN MONEYN GUID
            {
                U8();
                int n = U8();
                return (ad, n == 0 ? null : Sabit(tip, Bayt(n)));
            }
            case 0x6A or 0x6C: // DECIMALN NUMERICN
            {
                U8(); U8();
                var ölçek = U8();
                int n = U8();
                return (ad, n == 0 ? null : Ondalık(Bayt(n), ölçek));
            }
            case 0x2A: // DATETIME2N: ölçek; değer 3-5 bayt zaman (10^-ölçek sn) + 3 bayt gün (0001-01-01'den)
            {
                var ölçek = U8();
                int n = U8();
                if (n == 0) return (ad, null);
                var b = Bayt(n);
                long birim = 0;
                for (int i = n - 4; i >= 0; i--) birim = (birim << 8) | b[i];
                return (ad, new DateTime(Gün(b.AsSpan(n - 3)) * TimeSpan.TicksPerDay + birim * (long)Math.Pow(10, 7 - ölçek)));
            }
            case 0x28: // DATEN
            {
                int n = U8();
                return (ad, n == 0 ? null : new DateTime(Gün(Bayt(n)) * TimeSpan.TicksPerDay));
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
            {
                int enÇok = U16();
                if (tip is not (0xA5 or 0xAD)) Atla(5); // harmanlama
                byte[]? b;
                if (enÇok == 0xFFFF) b = Plp();
                else { int n = U16(); b = n == 0xFFFF ? null : Bayt(n); }
                return (ad, b is null ? null : tip switch
                {
                    0xE7 or 0xEF => Encoding.Unicode.GetString(b),
                    0xA7 or 0xAF => Encoding.Latin1.GetString(b),
                    _ => b,
                });
            }
            default:
                // Every other TDS parameter type stops the whole RPC call with error 8016 in this
                // stub, while SQL Server accepts many more parameter types, such as table-valued
                // parameters or sql_variant.
                throw new TdsHata(8016, $"The incoming RPC parameter '{ad}' has TDS type 0x{tip:X2}, which this stand-in does not support.");
        }
    }

    /// <summary>PLP (nvarchar(max)) değeri: 8 bayt toplam boy, sonra 4 bayt boylu parçalar, 0 ile biter.</summary>
    private byte[]? Plp()
    {
        var toplam = BinaryPrimitives.ReadUInt64LittleEndian(v.AsSpan(_o));
        _o += 8;
        if (toplam == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int n = BinaryPrimitives.ReadInt32LittleEndian(v.AsSpan(_o));
            _o += 4;
            if (n == 0) return ms.ToArray();
            ms.Write(v, _o, n);
            _o += n;
        }
    }

    /// <summary>
    /// A uniqueidentifier parameter comes back here as its text form (the 0x24 branch), while SQL
    /// Server keeps it as a uniqueidentifier value.
    /// </summary>
    private static object Sabit(byte tip, byte[] b) => tip switch
    {
        0x68 => b[0] != 0,
        0x6D => b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
        0x6E => (b.Length == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m,
        0x6F => b.Length == 4
            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds((int)(BitConverter.ToUInt32(b, 4) / 0.3 + 0.5)),
        0x24 => new Guid(b).ToString(),
        _ => b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) },
    };

    private static decimal Ondalık(byte[] b, byte ölçek)
    {
        var m = new BigInteger(b.AsSpan(1), isUnsigned: true);
        decimal d;
        if (ölçek <= 28 && m <= new BigInteger(decimal.MaxValue))
            d = new decimal((int)(uint)(m & uint.MaxValue), (int)(uint)((m >> 32) & uint.MaxValue), (int)(uint)(m >> 64), false, ölçek);
        else d = (decimal)((double)m / Math.Pow(10, ölçek));
        return b[0] == 0 ? -d : d;
    }

    private static long Gün(ReadOnlySpan<byte> b) => b[0] | (b[1] << 8) | (b[2] << 16);
}
