namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Yerel uygulama verisi: <c>%LOCALAPPDATA%\SirketAnaliz</c> ya da <c>SIRKETANALIZ_APPDATA</c> ortam
/// değişkeninin gösterdiği klasör. İlk açılışta eski roaming klasörü buraya taşınır.
/// </summary>
public sealed class UygulamaKlasor
{
    /// <summary>Kök — <c>%LOCALAPPDATA%\SirketAnaliz</c>.</summary>
    public string Kök { get; }

    /// <summary>Sırlar klasörü (<c>sirlar</c>).</summary>
    public string Sırlar { get; }

    /// <summary>Ayar dosyası (<c>ayar.json</c>) — SQL sunucu/veritabanı bilgisi burada.</summary>
    public string AyarDosyası { get; }

    /// <summary>Günlük klasörü (<c>gunluk</c>).</summary>
    public string GünlükKlasör { get; }

    public UygulamaKlasor()
    {
        string? ortamKökü = Environment.GetEnvironmentVariable("SIRKETANALIZ_APPDATA");
        // An empty variable counts as unset and falls back to the local app data folder.
        Kök = (ortamKökü is { Length: > 0 })
            ? ortamKökü
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SirketAnaliz");
        // Must run before CreateDirectory(Kök): Directory.Move fails if the target already exists,
        // so the move has to happen while the new root is still absent.
        EskiRoamingdenTaşı(Kök);
        Sırlar = Path.Combine(Kök, "sirlar");
        AyarDosyası = Path.Combine(Kök, "ayar.json");
        GünlükKlasör = Path.Combine(Kök, "gunluk");
        Directory.CreateDirectory(Kök);
        Directory.CreateDirectory(Sırlar);
        Directory.CreateDirectory(GünlükKlasör);
    }

    /// <summary>Eski roaming konumdaki (<c>%APPDATA%\SirketAnaliz</c>) klasörü yeni köke taşır;
    /// yeni kök zaten doluysa dokunulmaz. Hata sessiz yutulur.</summary>
    private static void EskiRoamingdenTaşı(string yeniKök)
    {
        try
        {
            string eski = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SirketAnaliz");
            // When the override points at the roaming folder itself, moving it onto itself is
            // skipped.
            if (string.Equals(eski, yeniKök, StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(eski)) return;
            // An existing but empty new root is removed first, because Directory.Move needs the
            // target to be absent.
            if (Directory.Exists(yeniKök) && Directory.EnumerateFileSystemEntries(yeniKök).Any()) return;
            if (Directory.Exists(yeniKök)) Directory.Delete(yeniKök);
            Directory.Move(eski, yeniKök);
        }
        catch { }
    }
}
