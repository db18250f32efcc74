namespace SirketAnaliz.Core.Kanonik;

/// <summary>Çok-yıllık aralığın yıl kesitlerine bölünmesi — depo-bağımsız.</summary>
public static class YilBolme
{
    /// <summary>[başlangıç, bitiş] aralığını yıl kesitlerine böler; her kesit tam o yılki
    /// VeriFiltre (Yıllar(filtre) ile üretilen yıllarla eşleşir).</summary>
    public static IEnumerable<VeriFiltre> Bol(VeriFiltre f)
    {
        // Reversed bounds are swapped, so a reversed range yields the same slices.
        var (bas, bit) = (f.Başlangıç, f.Bitiş);
        if (bit < bas) (bas, bit) = (bit, bas);
        for (int y = bas.Year; y <= bit.Year; y++)
        {
            var kesitBas = y == bas.Year ? bas : new DateTime(y, 1, 1);
            // Middle years end at 23:59:59 on 31 December; anything later in that final second
            // falls outside the slice.
            var kesitBit = y == bit.Year ? bit : new DateTime(y, 12, 31, 23, 59, 59);
            yield return new VeriFiltre(kesitBas, kesitBit, f.MağazaIdleri, f.KdvDahil);
        }
    }

    /// <summary>
    /// Yields one year per slice from Bol, in the same ascending order.
    /// </summary>
    public static IEnumerable<int> Yıllar(VeriFiltre f)
    {
        var (bas, bit) = (f.Başlangıç, f.Bitiş);
        if (bit < bas) (bas, bit) = (bit, bas);
        for (int y = bas.Year; y <= bit.Year; y++) yield return y;
    }
}
