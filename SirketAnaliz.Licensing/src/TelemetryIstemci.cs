/*
 * Posts update-related events as JSON with a bearer token, on a best-effort basis. With no token
 * nothing is sent. Any failure, or a timeout after five seconds, is ignored, and the response
 * status is never checked, so callers cannot tell whether delivery worked.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace SirketAnaliz.Licensing;

public sealed class TelemetryIstemci
{
    private readonly HttpClient _http;
    private readonly string _taban;
    private readonly Func<string?> _jetonAlici;

    public TelemetryIstemci(HttpClient http, string tabanUrl, Func<string?> jetonAlici)
    {
        _http = http;
        // Trailing slashes are trimmed so the appended path, which starts with '/', joins with
        // exactly one separator.
        _taban = tabanUrl.TrimEnd('/');
        _jetonAlici = jetonAlici;
    }

    public Task Yaz(
        string olay,
        string? fromVersion = null,
        string? toVersion = null,
        string? errorMessage = null,
        IDictionary<string, object>? context = null)
        => YazIc(olay, fromVersion, toVersion, errorMessage, context);

    private async Task YazIc(string olay, string? fromV, string? toV, string? err, IDictionary<string, object>? ctx)
    {
        // The token is fetched on each call, so a token stored later is picked up without creating
        // a new client.
        var jeton = _jetonAlici();
        if (string.IsNullOrEmpty(jeton))
        {
            return;
        }

        try
        {
            // The @event member serializes with the field name "event".
            using var istek = new HttpRequestMessage(HttpMethod.Post, _taban + "/api/v1/telemetry/update")
            {
                Content = JsonContent.Create(new
                {
                    @event = olay,
                    fromVersion = fromV,
                    toVersion = toV,
                    errorMessage = err,
                    context = ctx,
                }),
            };
            istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            // The five-second limit covers the whole send, including waiting for the response.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var yanit = await _http.SendAsync(istek, cts.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
