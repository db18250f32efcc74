// Yer tutucu: üreticinin lisans sunucusu (/api/v1/...). Her lisans isteğini reddeder; lisans
// denetimi yürürlükte kalır. Telemetriyi kabul edip kaydeder.
using System.Text.Json;

namespace Aktarici;

/// <summary>Lisans API'si: activate/validate/deactivate her zaman 403 işletme reddi, telemetri 200.</summary>
public static class LisansUclari
{
    /// <summary>Ret kodu; LisansYonetici'nin kalıcı ret kodlarından (invalid_key, license_suspended,
    /// license_cancelled, subscription_expired, machine_not_authorized) biri değildir, saklanmaz.</summary>
    public const string RetKodu = "stand_in_refuses";
    public const string RetMesaji = "Bu lisans sunucusu yer tutucudur; lisans etkinleştirmez.";

    public static void Esle(WebApplication app)
    {
        foreach (var uc in new[] { "activate", "validate", "deactivate" })
        {
            app.MapPost("/api/v1/" + uc, async (HttpRequest istek, AktariciDurumu durum, ILoggerFactory lf) =>
            {
                var gunluk = lf.CreateLogger("Aktarici.Lisans");
                var govde = await GovdeOku(istek);
                // Gerçek sunucu gibi makinenin açık anahtarlarını hatırlar (aktarıcı PoP için kullanır).
                if (AktariciDurumu.Metin(govde, "machine_id") is { } makine
                    && AktariciDurumu.Metin(govde, "pop_pub_key_b64") is { } pop)
                    durum.AktivasyonAnahtarlari[makine] = (pop, AktariciDurumu.Metin(govde, "noise_pub_key_b64"));
                gunluk.LogInformation("{Uc} reddedildi: {Govde}", uc, Ham(govde));
                return Results.Json(new { ok = false, error = RetKodu, message = RetMesaji }, statusCode: 403);
            });
        }

        app.MapPost("/api/v1/telemetry/update", async (HttpRequest istek, AktariciDurumu durum, ILoggerFactory lf) =>
        {
            var gunluk = lf.CreateLogger("Aktarici.Telemetri");
            var govde = await GovdeOku(istek);
            var yetki = istek.Headers.Authorization.ToString();
            durum.TelemetriEkle(new TelemetriKaydi(DateTimeOffset.UtcNow, yetki.Length > 0 ? yetki : null,
                govde.ValueKind == JsonValueKind.Undefined ? null : govde));
            gunluk.LogInformation("Telemetri ({Yetki}): {Govde}", yetki, Ham(govde));
            return Results.Json(new { ok = true });
        });

        app.MapGet("/stub/telemetry", (AktariciDurumu durum) => Results.Json(durum.Telemetri.Select(t => new
        {
            zaman = t.Zaman, authorization = t.Authorization, govde = t.Govde,
        })));
    }

    public static string Ham(JsonElement e) => e.ValueKind == JsonValueKind.Undefined ? "" : e.GetRawText();

    /// <summary>İstek gövdesini JSON olarak okur; boş ya da bozuksa Undefined döner.</summary>
    public static async Task<JsonElement> GovdeOku(HttpRequest istek)
    {
        try
        {
            using var belge = await JsonDocument.ParseAsync(istek.Body);
            return belge.RootElement.Clone();
        }
        catch (JsonException) { return default; }
    }
}
