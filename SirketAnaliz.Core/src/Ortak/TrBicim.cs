/*
 * Formats values with Turkish culture, which uses comma decimals and dot grouping, so Para turns
 * 1234.5 into "1.234,50 ₺". Yüzde expects a value already in percent, giving "%12,5" for 12.5.
 */
using System.Globalization;

namespace SirketAnaliz.Core.Ortak;

public static class TrBicim
{
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");

    public static string Para(decimal tutar) => $"{tutar.ToString("#,##0.00", Kultur)} ₺";

    public static string Sayı(decimal sayı) => sayı.ToString("#,##0.###", Kultur);

    public static string Yüzde(decimal oran) => $"%{oran.ToString("#,##0.##", Kultur)}";

    public static string Tarih(System.DateTime t) => t.ToString("dd.MM.yyyy", Kultur);

    public static string TarihSaat(System.DateTime t) => t.ToString("dd.MM.yyyy HH:mm", Kultur);
}
