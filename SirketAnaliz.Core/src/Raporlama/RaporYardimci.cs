/*
 * Builds chart-ready rows as name-to-value dictionaries: IlkNGrafik takes the first n items of a
 * sequence and turns each into a two-field row through Satir.
 */
namespace SirketAnaliz.Core.Raporlama;

/// <summary>
/// Rapor yazarken sık kullanılan yardımcı adımlar.
/// </summary>
public static class RaporYardimci
{
    public static IReadOnlyDictionary<string, object?> Satir(
        params (string Alan, object? Deger)[] alanlar)
    {
        var sozluk = new Dictionary<string, object?>(alanlar.Length);
        foreach (var (alan, deger) in alanlar)
            sozluk[alan] = deger;
        return sozluk;
    }

    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> IlkNGrafik<T>(
        IEnumerable<T> kaynak, int n,
        string xAnahtar, Func<T, object?> x,
        string yAnahtar, Func<T, object?> y) =>
        kaynak.Take(n).Select(t => Satir((xAnahtar, x(t)), (yAnahtar, y(t)))).ToList();
}
