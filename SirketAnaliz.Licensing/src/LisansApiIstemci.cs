using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SirketAnaliz.Licensing;

/// <summary>Activate/validate/deactivate çağrılarını yöneten HTTP tabanlı sunucu istemcisi.</summary>
/// <param name="http">Enjekte edilen <see cref="HttpClient"/>.</param>
/// <param name="tabanUrl">Sunucu kök adresi, örn. <c>https://lisans.example</c>.</param>
public sealed class LisansApiIstemci(HttpClient http, string tabanUrl) : ILisansApiIstemci
{
    private readonly HttpClient _http = http;
    private readonly string _taban = tabanUrl.TrimEnd('/');
    // Yanıtlardaki snake_case alan adlarının C# tarafındaki PascalCase adlarıyla eşlenmesi
    // ve büyük/küçük harf duyarsız alan karşılaştırması için.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    // İşletme-kararı kodları: sunucu bunları geçici ağ/bakım hatası saymayıp bilinçli bir ret
    // olarak döndürür. Bunların dışındaki başarısız durum kodları geçici hata sayılır.
    private static readonly HashSet<int> İşKararıKodları = [400, 403, 404, 409];

    // Tüm yöntemler ağ/ayrıştırma sorunlarında AğHatasıException fırlatır.

    public async Task<ApiYanit?> Aktive(string lisansAnahtarı, string makine, string sürüm,
        string? popPubKeyB64 = null, string? noisePubKeyB64 = null)
    {
        return await Çağır("activate",
            new { license_key = lisansAnahtarı, machine_id = makine, app_version = sürüm,
                  pop_pub_key_b64 = popPubKeyB64, noise_pub_key_b64 = noisePubKeyB64 });
    }

    public async Task<ApiYanit?> Doğrula(string lisansAnahtarı, string makine, string sürüm,
        string? popPubKeyB64 = null, string? noisePubKeyB64 = null,
        IReadOnlyDictionary<string, object?>? ekAlanlar = null)
    {
        // ekAlanlar: isteğe eklenecek ya da mevcut alanların üzerine yazılacak ek alanlar.
        System.Collections.Generic.Dictionary<string, object?> gövde = new()
        {
            ["license_key"] = lisansAnahtarı,
            ["machine_id"] = makine,
            ["app_version"] = sürüm,
            ["pop_pub_key_b64"] = popPubKeyB64,
            ["noise_pub_key_b64"] = noisePubKeyB64,
        };
        // Extra fields are applied after the standard ones, so a key such as "license_key" in
        // ekAlanlar overwrites the value built above. A null ekAlanlar sends only the five
        // standard fields.
        if (ekAlanlar != null)
            foreach (var (k, v) in ekAlanlar) gövde[k] = v;
        return await Çağır("validate", gövde);
    }

    // jeton: bu cihaza ait lisans jetonu; Bearer başlığıyla gönderilir.
    public async Task<ApiYanit?> SerbestBırak(string lisansAnahtarı, string makine, string jeton)
        => await Çağır("deactivate", new { license_key = lisansAnahtarı, machine_id = makine }, jeton);

    private async Task<ApiYanit?> Çağır(string uç, object gövde, string? bearerJeton = null)
    {
        try
        {
            using var istek = new HttpRequestMessage(HttpMethod.Post, $"{_taban}/api/v1/{uç}")
            {
                Content = JsonContent.Create(gövde),
            };
            istek.Headers.Accept.ParseAdd("application/json");
            // The Authorization header is added only for a non-empty token. Requests with a null
            // or empty token go out without one.
            if (!string.IsNullOrEmpty(bearerJeton))
                istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerJeton);
            using var cevap = await _http.SendAsync(istek).ConfigureAwait(false);
            // Statuses 400, 403, 404 and 409 are not thrown here, so a deliberate refusal reaches
            // the caller as a parsed ApiYanit like a success does. Every other failing status,
            // such as 500 or 503, becomes AğHatasıException before the body is read.
            if (!cevap.IsSuccessStatusCode && !İşKararıKodları.Contains((int)cevap.StatusCode))
                throw new AğHatasıException($"Lisans sunucusu geçici hata verdi (HTTP {(int)cevap.StatusCode}).");
            var v = await cevap.Content.ReadFromJsonAsync<ApiYanit>(Json).ConfigureAwait(false);
            // A body that deserializes to null, such as the JSON literal null, is reported as a
            // server error, so callers never receive null from this method even though the return
            // type allows it.
            if (v is null) throw new AğHatasıException("Lisans sunucusundan boş yanıt.");
            return v;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // Ağ/ayrıştırma hatası → AğHatasıException; kullanıcıya ham iç mesaj değil,
            // genel bir Türkçe mesaj gösterilir.
            throw new AğHatasıException("Lisans sunucusuna ulaşılamadı.");
        }
    }
}
