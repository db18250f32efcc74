/*
 * Loads settings from the folder's settings file on construction, applies an environment override
 * to the API base URL, and keeps the SQL password in a secret store under a fixed key.
 */
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Host.Uygulama;

public sealed class AyarDeposu
{
    private const string SqlSifreAd = "sql_sifre";

    private readonly UygulamaKlasor _klasör;
    private readonly IGizliDepo _depo;
    public UygulamaAyar Güncel { get; private set; }

    public AyarDeposu(UygulamaKlasor klasör, IGizliDepo depo)
    {
        _klasör = klasör;
        _depo = depo;
        Güncel = UygulamaAyar.Yükle(klasör.AyarDosyası);

        /* SIRKETANALIZ_API ortam değişkeni panel adresini ezer. */
        var api = Environment.GetEnvironmentVariable("SIRKETANALIZ_API");
        if (!string.IsNullOrEmpty(api))
            Güncel.ApiTabanUrl = api.TrimEnd('/');
    }

    public void Kaydet() => Güncel.Kaydet(_klasör.AyarDosyası);
    public void SqlSifreYaz(string sifre) => _depo.Yaz(SqlSifreAd, sifre);
    public string SqlSifreOku() => _depo.Oku(SqlSifreAd);

    /// <summary>
    /// Requires non-blank server and database names plus a stored password entry; the password's
    /// value is not read.
    /// </summary>
    public bool SqlBağlantısıVar =>
        !string.IsNullOrWhiteSpace(Güncel.Sql.Sunucu) &&
        !string.IsNullOrWhiteSpace(Güncel.Sql.Veritabani) &&
        _depo.Var(SqlSifreAd);
}
