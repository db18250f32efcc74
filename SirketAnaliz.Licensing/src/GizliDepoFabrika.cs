namespace SirketAnaliz.Licensing;

/// <summary>Platforma göre (Windows → DPAPI, diğer → AES-GCM geliştirme) uygun depoyu üretir.</summary>
public static class GizliDepoFabrika
{
    /// <summary>
    /// Creates the root folder first so every store can assume it exists; Windows gets the per-user
    /// DPAPI store.
    /// </summary>
    public static IGizliDepo Oluştur(string kökKlasör)
    {
        Directory.CreateDirectory(kökKlasör);
        return OperatingSystem.IsWindows()
            ? new DpapiGizliDepo(kökKlasör)
            : new GelistirmeGizliDepo(kökKlasör);
    }
}
