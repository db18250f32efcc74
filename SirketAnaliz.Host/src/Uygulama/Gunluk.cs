namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Uygulama günlüğü: her gün için <c>gunluk/yyyy-MM-dd.log</c> dosyasına satır ekler
/// (bkz. <see cref="UygulamaKlasor.GünlükKlasör"/>). Eşzamanlı çağrılar sıraya girer;
/// yazılamayan satır çağıranı durdurmaz.
/// </summary>
public sealed class Gunluk
{
    private readonly string _klasör;
    private readonly object _kilit = new();

    public Gunluk(UygulamaKlasor klasor) => _klasör = klasor.GünlükKlasör;

    public void Bilgi(string kategori, string mesaj) => Yaz("BILGI", kategori, mesaj);
    public void Uyari(string kategori, string mesaj) => Yaz("UYARI", kategori, mesaj);
    public void Hata(string kategori, string mesaj, Exception ex) => Yaz("HATA", kategori, mesaj + " — " + ex);

    private void Yaz(string seviye, string kategori, string mesaj)
    {
        var şimdi = DateTime.Now;
        string satır = $"{şimdi:yyyy-MM-dd HH:mm:ss.fff} [{seviye}] {kategori}: {mesaj}{Environment.NewLine}";
        lock (_kilit)
        {
            try { File.AppendAllText(Path.Combine(_klasör, $"{şimdi:yyyy-MM-dd}.log"), satır); }
            catch { }
        }
    }
}
