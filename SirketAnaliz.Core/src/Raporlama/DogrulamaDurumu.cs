namespace SirketAnaliz.Core.Raporlama;

/// <summary>
/// Raporun gerçek örnek verilerle doğrulanmış olup olmadığı.
/// </summary>
public static class DogrulamaDurumu
{
    private static readonly IReadOnlyDictionary<string, bool> Onay = new Dictionary<string, bool>
    {
        ["2"] = false,
        ["panel-zararina"] = false,
        ["3"] = false,
        ["14"] = false,
    };

    /// <summary>
    /// Unlisted report ids count as not verified, the same as an explicit false.
    /// </summary>
    public static bool Onaylı(string raporId) => Onay.GetValueOrDefault(raporId, false);
}
