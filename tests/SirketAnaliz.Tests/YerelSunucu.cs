/*
 * Hosts a slim Kestrel app on loopback whose single catch-all handler logs every request and
 * answers from a caller-supplied function. Başlat builds and starts the app and returns the
 * wrapper. DisposeAsync stops the app and then disposes it.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SirketAnaliz.Tests;

/// <summary>
/// Testin kendi sunucusu: 127.0.0.1'de boş bir portta Kestrel. Her isteği (yol, Authorization,
/// gövde) kaydeder ve verilen işlevin (durum kodu, JSON gövde) cevabını döner.
/// </summary>
public sealed class YerelSunucu : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Adres { get; }
    public ConcurrentQueue<(string Yol, string Yetki, string Gövde)> İstekler { get; } = new();

    private YerelSunucu(WebApplication app, string adres) => (_app, Adres) = (app, adres);

    public static async Task<YerelSunucu> Başlat(Func<string, (int Kod, string Gövde)> cevap)
    {
        var kurucu = WebApplication.CreateSlimBuilder();
        // Port 0 makes the OS pick a free port; the real address is read from app.Urls once
        // started.
        kurucu.WebHost.UseUrls("http://127.0.0.1:0");
        kurucu.Logging.ClearProviders();
        var app = kurucu.Build();
        // The handler closes over this variable; it receives the wrapper when Başlat returns after
        // StartAsync.
        YerelSunucu? sunucu = null;
        app.Run(async ctx =>
        {
            var gövde = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            var yol = ctx.Request.Path.Value ?? "";
            // A missing Authorization header is logged as an empty string.
            sunucu!.İstekler.Enqueue((yol, ctx.Request.Headers.Authorization.ToString(), gövde));
            // Only the path reaches cevap, so the reply cannot vary by method or body.
            var (kod, json) = cevap(yol);
            ctx.Response.StatusCode = kod;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(json);
        });
        await app.StartAsync();
        return sunucu = new YerelSunucu(app, app.Urls.First());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
