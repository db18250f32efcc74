namespace SirketAnaliz.Tests.Host;

/// <summary>Testin kendi boş SIRKETANALIZ_APPDATA klasörü; sonunda ortam değişkenleri geri alınır, klasör silinir.</summary>
public abstract class GeciciKokTesti : IDisposable
{
    protected readonly string _kök = Directory.CreateTempSubdirectory("sa-host-").FullName;

    protected GeciciKokTesti() => Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", _kök);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", null);
        Environment.SetEnvironmentVariable("SIRKETANALIZ_API", null);
        Directory.Delete(_kök, true);
    }
}
