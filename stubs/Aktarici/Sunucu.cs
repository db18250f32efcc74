// Yer tutucu: üreticinin iki sunucusu (lisans API'si ve aktarıcı) tek bir ASP.NET Core uygulamasında.
// Komut satırından Program.Main, testlerden doğrudan Sunucu.Kur / Sunucu.BaslatAsync ile açılır.
using SirketAnaliz.Licensing;

namespace Aktarici;

/// <summary>Yer tutucu uygulamayı kurar. Test örneği:
/// <code>
/// var (app, adres) = await Sunucu.BaslatAsync(testAcikAnahtarPem);
/// // AKTARICI_URL = SIRKETANALIZ_API = adres; ... ; await app.StopAsync();
/// </code></summary>
public static class Sunucu
{
    /// <param name="url">Dinlenecek adres(ler), ör. <c>http://127.0.0.1:5080</c>; 0 portu boş bir port seçer.</param>
    /// <param name="açıkAnahtarPem">Relay jetonlarını doğrulayan RSA açık anahtarı (PEM); null = programa
    /// gömülü anahtar (özel yarısı yok, bu yüzden hiçbir jeton geçmez).</param>
    public static WebApplication Kur(string url, string? açıkAnahtarPem = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton(new AktariciDurumu(açıkAnahtarPem ?? JetonDogrulayici.GömülüPem()));
        // Alan adları yazıldığı gibi gider (istemci snake_case okur); adlandırma politikası yok.
        builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNamingPolicy = null);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

        var app = builder.Build();
        app.MapHub<DukkanHub>("/hub/dukkan");
        LisansUclari.Esle(app);
        TelefonUclari.Esle(app);
        return app;
    }

    /// <summary>127.0.0.1'de boş bir portta başlatır; uygulamayı ve bağlandığı adresi döner.</summary>
    public static async Task<(WebApplication App, string Adres)> BaslatAsync(string? açıkAnahtarPem = null)
    {
        var app = Kur("http://127.0.0.1:0", açıkAnahtarPem);
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    /// <summary>Uygulamanın bellekteki durumu (kayıtlı dükkanlar, oturumlar, cihazlar, telemetri...).</summary>
    public static AktariciDurumu Durum(WebApplication app) => app.Services.GetRequiredService<AktariciDurumu>();
}
