// Yer tutucu: aktarıcının telefon tarafı. Gerçekte telefon uygulaması aktarıcıya bağlanır; burada bir
// test ya da bir kişi bu HTTP uçlarıyla telefonu oynar (istek, eşleşme m1/m3/onay, cihaz iptali, Kapan).
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using static Aktarici.AktariciDurumu;

namespace Aktarici;

/// <summary>/stub/... uçları: telefonu oynamak ve yer tutucunun kayıtlarını okumak için.</summary>
public static class TelefonUclari
{
    /// <summary>Bir uç, dükkanın cevabını ya da beklenen durumu en çok bu kadar bekler.</summary>
    public static readonly TimeSpan BeklemeSuresi = TimeSpan.FromSeconds(20);

    public static void Esle(WebApplication app)
    {
        app.MapGet("/stub/dukkanlar", async (long? bekle, AktariciDurumu durum, CancellationToken ct) =>
        {
            if (bekle is long l) await Bekle(() => durum.Dukkanlar.ContainsKey(l), ct);
            return Results.Json(durum.Dukkanlar.Values.Select(d => d.Ozet()));
        });

        app.MapPost("/stub/istek", async (HttpRequest istek, AktariciDurumu durum, IHubContext<DukkanHub> hub) =>
        {
            var g = await LisansUclari.GovdeOku(istek);
            if (durum.DukkanSec(Uzun(g, "lisans_id")) is not { } d) return Hata(404, "dukkan-yok");
            if (g.ValueKind != JsonValueKind.Object || !g.TryGetProperty("yuk", out var y)) return Hata(400, "yuk-yok");
            var mesajId = Guid.NewGuid().ToString("N");
            // İstemci 'yuk'u metin olarak okur; nesne verilirse metne çevrilir. cihaz_id yoksa alan hiç
            // gönderilmez (istemci null değerde TryGetInt64 ile düşer).
            var zarf = new Dictionary<string, object?>
            {
                ["msg_id"] = mesajId,
                ["yuk"] = y.ValueKind == JsonValueKind.String ? y.GetString() : y.GetRawText(),
            };
            if (Uzun(g, "cihaz_id") is long cihazId) zarf["cihaz_id"] = cihazId;
            var bekleyen = new BekleyenCevap(d.LisansId, new(TaskCreationOptions.RunContinuationsAsynchronously));
            durum.BekleyenCevaplar[mesajId] = bekleyen;
            try
            {
                await hub.Clients.Client(d.BaglantiId).SendAsync("IstekGeldi", zarf);
                var cevap = await bekleyen.Kaynak.Task.WaitAsync(BeklemeSuresi);
                return Results.Content(cevap, "application/json");
            }
            catch (TimeoutException) { return Hata(504, "cevap-gelmedi"); }
            finally { durum.BekleyenCevaplar.TryRemove(mesajId, out _); }
        });

        app.MapGet("/stub/eslesme", (AktariciDurumu durum) =>
            Results.Json(durum.Oturumlar.Values.OrderByDescending(o => o.OturumId).Select(o => o.Ozet())));

        app.MapGet("/stub/eslesme/{oturumId:long}", async (long oturumId, string? bekle, AktariciDurumu durum, CancellationToken ct) =>
        {
            if (!durum.Oturumlar.TryGetValue(oturumId, out var o)) return Hata(404, "oturum-yok");
            if (bekle is not null) await Bekle(() => o.Durum == bekle || o.Durum == "iptal", ct);
            return Results.Json(o.Ozet());
        });

        // Telefonun XX m1'i: dükkana EslesmeM1 gider, dükkanın EslesmeM2'si (ya da iptali) beklenir.
        app.MapPost("/stub/eslesme/m1", async (HttpRequest istek, AktariciDurumu durum, IHubContext<DukkanHub> hub) =>
        {
            var g = await LisansUclari.GovdeOku(istek);
            if (OturumBul(durum, g) is not { } o) return Hata(404, "oturum-yok");
            if (durum.Dukkanlar.GetValueOrDefault(o.LisansId) is not { } d) return Hata(404, "dukkan-yok");
            if (UrlB64(Metin(g, "m1_b64")) is not { } m1) return Hata(400, "m1-bicim");
            if (AsamaIlerlet(o, "qr-acik", "m1-gonderildi", () => o.M1B64 = m1) is { } hata) return hata;
            await hub.Clients.Client(d.BaglantiId).SendAsync("EslesmeM1", new { oturum_id = o.OturumId, m1_b64 = m1 });
            try
            {
                var m2 = await o.M2.Task.WaitAsync(BeklemeSuresi);
                return m2 is null ? Hata(409, "iptal") : Results.Json(new { ok = true, oturum_id = o.OturumId, m2_b64 = m2 });
            }
            catch (TimeoutException) { return Hata(504, "m2-gelmedi"); }
        });

        // Telefonun XX m3'ü (isteğe bağlı h_hex: telefonun handshake hash'i, dükkanın onayında karşılaştırılır).
        app.MapPost("/stub/eslesme/m3", async (HttpRequest istek, AktariciDurumu durum, IHubContext<DukkanHub> hub) =>
        {
            var g = await LisansUclari.GovdeOku(istek);
            if (OturumBul(durum, g) is not { } o) return Hata(404, "oturum-yok");
            if (durum.Dukkanlar.GetValueOrDefault(o.LisansId) is not { } d) return Hata(404, "dukkan-yok");
            if (UrlB64(Metin(g, "m3_b64")) is not { } m3) return Hata(400, "m3-bicim");
            if (AsamaIlerlet(o, "m2-alindi", "m3-gonderildi", () => (o.M3B64, o.TelefonHHex) = (m3, Metin(g, "h_hex"))) is { } hata)
                return hata;
            await hub.Clients.Client(d.BaglantiId).SendAsync("EslesmeM3", new { oturum_id = o.OturumId, m3_b64 = m3 });
            return Results.Json(new { ok = true, oturum_id = o.OturumId });
        });

        // Telefonun onayı: dükkan EslesmeOnayla ile onayladıktan sonra EslesmeTamamlandi gönderilir.
        app.MapPost("/stub/eslesme/onayla", async (HttpRequest istek, AktariciDurumu durum, IHubContext<DukkanHub> hub) =>
        {
            var g = await LisansUclari.GovdeOku(istek);
            if (OturumBul(durum, g) is not { } o) return Hata(404, "oturum-yok");
            if (durum.Dukkanlar.GetValueOrDefault(o.LisansId) is not { } d) return Hata(404, "dukkan-yok");
            if (AsamaIlerlet(o, "dukkan-onayladi", "tamamlandi", () => { }) is { } hata) return hata;
            await hub.Clients.Client(d.BaglantiId).SendAsync("EslesmeTamamlandi", new { oturum_id = o.OturumId, cihaz_id = o.CihazId });
            return Results.Json(new { ok = true, oturum_id = o.OturumId, cihaz_id = o.CihazId });
        });

        app.MapPost("/stub/cihaz-iptal", async (HttpRequest istek, AktariciDurumu durum, IHubContext<DukkanHub> hub) =>
        {
            var g = await LisansUclari.GovdeOku(istek);
            if (Uzun(g, "cihaz_id") is not long cihazId) return Hata(400, "cihaz-id-yok");
            var cihaz = durum.Cihazlar.GetValueOrDefault(cihazId);
            if (durum.DukkanSec(Uzun(g, "lisans_id") ?? cihaz?.LisansId) is not { } d) return Hata(404, "dukkan-yok");
            if (cihaz is not null) cihaz.Durum = "iptal";
            var sebep = Metin(g, "sebep") ?? "kullanici-self-revoke";
            await hub.Clients.Client(d.BaglantiId).SendAsync("CihazIptalBildirimi", new { cihaz_id = cihazId, sebep });
            return Results.Json(new { ok = true, cihaz_id = cihazId });
        });

        app.MapGet("/stub/cihazlar", (AktariciDurumu durum) => Results.Json(new
        {
            cihazlar = durum.Cihazlar.Values.OrderBy(c => c.CihazId).Select(c => c.Ozet()),
            cikarilanlar = durum.CikarilanCihazlar.Select(c => new { cihaz_id = c.CihazId, lisans_id = c.LisansId, zaman = c.Zaman }),
        }));

        app.MapPost("/stub/kapan", async (HttpRequest istek, AktariciDurumu durum, IHubContext<DukkanHub> hub) =>
        {
            var g = await LisansUclari.GovdeOku(istek);
            if (Metin(g, "sebep") is not { } sebep) return Hata(400, "sebep-yok");
            if (durum.DukkanSec(Uzun(g, "lisans_id")) is not { } d) return Hata(404, "dukkan-yok");
            await hub.Clients.Client(d.BaglantiId).SendAsync("Kapan", new { sebep });
            return Results.Json(new { ok = true, sebep });
        });

        app.MapGet("/stub/jetonlar", (AktariciDurumu durum) => Results.Json(durum.TazelenenJetonlar.Select(j => new
        {
            lisans_id = j.LisansId, jeton = j.Jeton, gecerli = j.Gecerli, hata = j.Hata, zaman = j.Zaman,
        })));
    }

    private static IResult Hata(int kod, string sebep) => Results.Json(new { ok = false, kod = sebep }, statusCode: kod);

    /// <summary>oturum_id ile, yoksa kod_kisa ile açık oturum.</summary>
    private static EslesmeOturumu? OturumBul(AktariciDurumu durum, JsonElement g) =>
        Uzun(g, "oturum_id") is long id ? durum.Oturumlar.GetValueOrDefault(id)
        : Metin(g, "kod_kisa") is { } kod ? durum.Oturumlar.Values.FirstOrDefault(o => o.Acik && o.KodKisa == kod)
        : null;

    /// <summary>Oturum <paramref name="beklenen"/> aşamasındaysa işi yapıp <paramref name="sonraki"/>ye
    /// geçirir; değilse (ya da süresi dolduysa) hata sonucunu döner.</summary>
    private static IResult? AsamaIlerlet(EslesmeOturumu o, string beklenen, string sonraki, Action yap)
    {
        lock (o)
        {
            if (o.SuresiDoldu && o.Acik) { o.Durum = "iptal"; o.M2.TrySetResult(null); return Hata(410, "suresi-doldu"); }
            if (o.Durum != beklenen) return Hata(409, "asama-uyumsuz");
            yap();
            o.Durum = sonraki;
            return null;
        }
    }

    /// <summary>Base64 (standart ya da URL) metni istemcinin beklediği dolgusuz Base64URL'ye çevirir.</summary>
    private static string? UrlB64(string? s)
    {
        try { return s is null ? null : B64.UrlKodla(B64.Coz(s)); }
        catch (FormatException) { return null; }
    }

    private static async Task Bekle(Func<bool> koşul, CancellationToken ct)
    {
        var son = DateTime.UtcNow + BeklemeSuresi;
        while (!koşul() && DateTime.UtcNow < son) await Task.Delay(50, ct);
    }
}
