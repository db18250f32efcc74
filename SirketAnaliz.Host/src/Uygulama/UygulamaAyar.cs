using System.Text.Json;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>SQL bağlantı ayarları.</summary>
public sealed class SqlAyar
{
    public string Sunucu { get; set; } = "";
    public string Veritabani { get; set; } = "";
    public string Kullanici { get; set; } = "";
    public bool Sifrele { get; set; } = true;
    public bool SertifikayaGuven { get; set; } = true;
}

/// <summary>
/// Uygulamanın kalıcı ayarları (<c>ayar.json</c>, bkz. <see cref="UygulamaKlasor.AyarDosyası"/>).
/// Sırlar burada tutulmaz.
/// </summary>
public sealed class UygulamaAyar
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string ApiTabanUrl { get; set; } = "https://lisans.example";
    /// <summary>ERP veri aktarıcısının ulaşıldığı URL.</summary>
    public string AktariciUrl { get; set; } = "https://aktarici.example";

    /// <summary>ERP tedarikçi kodu. Varsayılan <c>"melsania"</c>.</summary>
    public string Erp { get; set; } = "melsania";

    /// <summary>
    /// ERP yıl stratejisi. Varsayılan <c>"tek_veritabani"</c>.
    /// </summary>
    public string YilStratejisi { get; set; } = "tek_veritabani";

    /// <summary>
    /// ERP'nin yıllık veritabanı adı şablonu. <c>{YIL}</c> yer tutucusu çalışma anında yıl ile
    /// doldurulur; örn. <c>"MELSANIA{YIL}"</c>→MELSANIA2025.
    /// </summary>
    public string? YilDbKalibi { get; set; } = "MELSANIA{YIL}";

    public SqlAyar Sql { get; set; } = new();

    public bool KurulumTamam { get; set; }

    /// <summary>
    /// Dosyadan yükler; yoksa veya bozuksa <b>varsayılan</b> döner — asla fırlatmaz.
    /// </summary>
    public static UygulamaAyar Yükle(string yol)
    {
        if (!File.Exists(yol)) return new UygulamaAyar();
        try
        {
            var json = File.ReadAllText(yol);
            // A JSON literal null deserializes to null, so defaults are returned in that case as
            // well.
            return JsonSerializer.Deserialize<UygulamaAyar>(json, Json) ?? new UygulamaAyar();
        }
        catch
        {
            return new UygulamaAyar();
        }
    }

    /// <summary>Dosyaya yazar — atomik: çökmede ayar dosyası kısmi/boş kalmaz.</summary>
    public void Kaydet(string yol)
    {
        // Writes the whole object, including defaults that were never changed, so every property
        // appears in the saved file.
        SirketAnaliz.Core.Ortak.AtomikDosya.Yaz(
            yol, JsonSerializer.Serialize(this, Json));
    }
}
