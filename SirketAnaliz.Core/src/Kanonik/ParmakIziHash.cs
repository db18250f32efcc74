namespace SirketAnaliz.Core.Kanonik;

/// <summary>Kanonik 64-bit parmak izi hash'i (FNV-1a): tarih, mağaza ve KDV hariç/dahil tutar.</summary>
public static class ParmakIziHash
{
    /// <summary>
    /// Amounts are truncated to whole kuruş before hashing, so 10.005 and 10.009 both give 1000 and
    /// hash the same.
    /// </summary>
    public static long Hesapla(DateTime tarih, int magazaId, decimal tutarHaric, decimal tutarDahil)
    {
        // Tutarlar kuruşa çevrilip tamsayıya kesilir, sonra FNV-1a 64-bit.
        ulong Karistir(ulong acc, long deger)
        {
            // Negative values are reinterpreted bit for bit; all 8 bytes are mixed least
            // significant first, so the field order below must stay fixed.
            ulong u = (ulong)deger;
            for (int i = 0; i < 8; i++)
            {
                acc ^= u & 0xFF;
                acc *= 1099511628211UL;
                u >>= 8;
            }
            return acc;
        }
        long haricKurus = (long)(tutarHaric * 100m);
        long dahilKurus = (long)(tutarDahil * 100m);
        long tarihTick = tarih.Ticks;
        ulong acc = 14695981039346656037UL;
        acc = Karistir(acc, tarihTick);
        acc = Karistir(acc, magazaId);
        acc = Karistir(acc, haricKurus);
        acc = Karistir(acc, dahilKurus);
        // The unsigned result is reinterpreted as signed and may be negative.
        return (long)acc;
    }

    /// <summary>16 haneli hex — kanonik metin gösterimi.</summary>
    public static string Onaltilik(long hash) => hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
}
