/*
 * When a relay address is configured, this hosted service opens a SignalR connection to the relay
 * hub. It answers the hub's proof-of-possession challenge by signing the nonce with the machine
 * key, then registers with the relay token read from the license. Incoming "IstekGeldi" envelopes
 * are routed by their "komut". Plain commands run panel or report calculations in a fresh DI
 * scope. "el-sikisma" creates a Noise IK responder per device id after the phone's key fingerprint
 * passes the local allowlist, and "sifreli" decrypts with that stored responder, runs the inner
 * command and encrypts the reply. Pairing events go to PairOturumYoneticisi, and connection
 * replacement goes through the semaphore-guarded YenidenBaglan, which ends when StopAsync cancels
 * the shared token.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR.Client;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Host.Eslesme;
using SirketAnaliz.Host.Noise;
using SirketAnaliz.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Lokal sunucunun aktarıcı istemcisi. AKTARICI_URL (ya da ayar) tanımlıysa açılışta aktarıcı
/// hub'ına bağlanır, PoP nonce'unu imzalar, relay jetonuyla kaydolur; uzak istekleri (açık ya da
/// Noise IK ile şifreli) yanıtlar ve telefon eşleşmesini yürütür.
/// </summary>
public sealed class AktariciIstemciGuvenli : IHostedService, IAsyncDisposable
{
    private readonly IServiceProvider _hizmet;
    private readonly ILisansYonetici _lisans;
    private readonly MakineAnahtarciligi _anahtarcilik;
    private readonly Gunluk _gunluk;
    /// <summary>
    /// Null means the tunnel is disabled, and every start and reconnect path checks this before
    /// doing anything.
    /// </summary>
    private readonly string? _aktariciUrl;
    /// <summary>
    /// Only YenidenBaglan assigns this field. Public methods copy it to a local before checking
    /// State, so a concurrent swap cannot change the instance in the middle of a call.
    /// </summary>
    private HubConnection? _baglanti;
    /// <summary>
    /// Created only in StartAsync and only when a URL exists, so null here means the service never
    /// started a connection. It is linked to the host's start token.
    /// </summary>
    private CancellationTokenSource? _iptal;
    /// <summary>
    /// A single-slot gate. Callers take it with a zero timeout, so a second reset request is
    /// dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _resetKilidi = new(1, 1);

    /// <summary>Cihaz id başına Noise IK oturumları.</summary>
    private readonly ConcurrentDictionary<long, NoiseIKResponder> _oturumlar = new();

    public AktariciIstemciGuvenli(IServiceProvider hizmet, ILisansYonetici lisans,
        MakineAnahtarciligi anahtarcilik, Gunluk gunluk, AyarDeposu ayar)
    {
        _hizmet = hizmet;
        _lisans = lisans;
        _anahtarcilik = anahtarcilik;
        _gunluk = gunluk;
        // The address is resolved once here, and later changes to the setting are not seen by this
        // instance.
        _aktariciUrl = AdresCoz(Environment.GetEnvironmentVariable("AKTARICI_URL"),
            ayar.Güncel.AktariciUrl);
    }

    /// <summary>Ortam değişkeni varsa O KAZANIR (dağıtım yapılandırması hep mümkün kalsın);
    /// yoksa kurulum sihirbazının ayar değeri; ikisi de boşsa/kapalıysa tünel devre dışı.</summary>
    public static string? AdresCoz(string? env, string? ayar)
    {
        // An environment value that is not whitespace wins, even over a set configuration value.
        // For example, env "none" disables the tunnel however the setting is configured. With env
        // null and setting " KAPALI ", the trimmed value matches case-insensitively and null is
        // returned.
        var a = !string.IsNullOrWhiteSpace(env) ? env.Trim() : (!string.IsNullOrWhiteSpace(ayar) ? ayar.Trim() : null);
        return a is null || a.Equals("kapali", StringComparison.OrdinalIgnoreCase)
            || a.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : a;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // With no address, startup completes at once and the log records that the client is off.
        if (_aktariciUrl is null)
        {
            _gunluk.Bilgi("aktarici", "AKTARICI_URL yok — güvenli aktarıcı istemcisi devre dışı.");
            return Task.CompletedTask;
        }
        _iptal = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The connection is not awaited, so host startup is never held up by connection retries.
        _ = Task.Run(YenidenBaglan);
        return Task.CompletedTask;
    }

    private HubConnection HubKur()
    {
        // Trailing slashes are trimmed first, so an address ending in "/" does not produce a
        // double slash before the hub path. Automatic reconnect tries after 0, 2, 5, 10 and 30
        // seconds. After that the connection closes and the Closed handler only logs.
        var b = new HubConnectionBuilder()
            .WithUrl(_aktariciUrl!.TrimEnd('/') + "/hub/dukkan")
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) })
            .Build();
        // All handlers are attached before StartAsync is called, so no server message can arrive
        // unhandled.
        b.On<JsonElement>("PopChallenge", PopChallengeIsle);
        b.On<JsonElement>("KaydolOnay", _ => _gunluk.Bilgi("aktarici", "Aktarıcı kaydı onaylandı (PoP geçti)."));
        b.On<JsonElement>("KaydolHata", e => _gunluk.Uyari("aktarici", $"Aktarıcı kaydı reddedildi: {e}"));
        b.On<JsonElement>("Kapan", e =>
        {
            _gunluk.Uyari("aktarici", $"Aktarıcı bağlantıyı kapattı: {e}");
            // The handler runs on a separate task so that the callback returns at once instead of
            // waiting for the stop or dispose of the connection that delivered it.
            _ = Task.Run(() => KapanIsle(e));
        });
        b.On<JsonElement>("IstekGeldi", IstekIsle);
        b.On<JsonElement>("EslesmeM1", EslesmeM1Isle);
        b.On<JsonElement>("EslesmeM3", EslesmeM3Isle);
        b.On<JsonElement>("EslesmeTamamlandi", EslesmeTamamlandiIsle);
        b.On<JsonElement>("CihazIptalBildirimi", CihazIptalBildirimiIsle);
        // Her yeniden bağlantıda yeniden kaydol.
        b.Reconnected += async _ => await KaydolGuvenli();
        // A deliberate stop passes a null error and is not logged.
        b.Closed += hata =>
        {
            if (hata is not null) _gunluk.Uyari("aktarici", "Aktarıcı bağlantısı kapandı: " + hata.Message);
            return Task.CompletedTask;
        };
        return b;
    }

    public async Task YenidenBaglan()
    {
        // The method returns quietly when the tunnel is not configured, not started, or shutting
        // down.
        if (_aktariciUrl is null || _iptal is null || _iptal.IsCancellationRequested) return;
        // A zero-timeout wait means that if a reset is already in progress, this call does
        // nothing.
        if (!await _resetKilidi.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            var eski = _baglanti;
            _baglanti = null;                  // dışarıya asla disposed bağlantı açma
            if (eski is not null)
            {
                // Failures are ignored here, because the old connection may already be closed or
                // broken.
                try { await eski.StopAsync(); } catch { }
                try { await eski.DisposeAsync(); } catch { }
            }
            // The check is repeated because stopping the old connection awaited, and shutdown may
            // have started in the meantime.
            if (_iptal.IsCancellationRequested) return;
            _baglanti = HubKur();
            // The gate is held for the whole retry loop, so further reset calls are no-ops until a
            // connection succeeds or cancellation occurs.
            await BaglanVeKaydol().ConfigureAwait(false);
        }
        finally { _resetKilidi.Release(); }
    }

    private async Task BaglanVeKaydol()
    {
        // The loop retries every 10 seconds until StartAsync succeeds. A registration failure does
        // not cause a retry, because KaydolGuvenli catches and logs its own errors.
        while (!_iptal!.IsCancellationRequested)
        {
            try
            {
                await _baglanti!.StartAsync(_iptal.Token);
                _gunluk.Bilgi("aktarici", "Aktarıcıya bağlandı: " + _aktariciUrl);
                await KaydolGuvenli();
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                _gunluk.Uyari("aktarici", $"Aktarıcıya bağlanılamadı ({e.GetType().Name}: {e.Message}) — 10sn sonra tekrar.");
                // The delay observes the same token, so shutdown ends the wait at once.
                try { await Task.Delay(TimeSpan.FromSeconds(10), _iptal.Token); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Bağlıysa lisanstaki relay jetonuyla aktarıcıya kaydolur.</summary>
    private async Task KaydolGuvenli()
    {
        try
        {
            // This is also called from the Reconnected event, so it must tolerate a connection
            // that has dropped again in the meantime.
            if (_baglanti is null || _baglanti.State != HubConnectionState.Connected) return;
            var jeton = _lisans.RelayJetonuOku();
            if (string.IsNullOrEmpty(jeton))
            {
                _gunluk.Uyari("aktarici", "Aktarıcı jetonu yok — lisans aktivasyonunu yenileyin.");
                return;
            }
            // The outcome is not returned here. It arrives through the KaydolOnay or KaydolHata
            // handlers.
            await _baglanti.InvokeAsync("Kaydol", jeton);
        }
        catch (Exception e) { _gunluk.Uyari("aktarici", "Kaydol başarısız: " + e.Message); }
    }

    private async Task PopChallengeIsle(JsonElement zarf)
    {
        try
        {
            // If a property is missing, GetProperty throws. The exception is caught below and no
            // signature is sent.
            var nonce = zarf.GetProperty("nonce").GetString()!;
            var nonceJti = zarf.GetProperty("nonce_jti").GetString()!;
            // The nonce is standard base64, unlike the base64url that the tunnel payloads use.
            var raw = Convert.FromBase64String(nonce);
            var imza = _anahtarcilik.NonceImzala(raw);
            // nonce_jti is echoed back unchanged next to the signature.
            await _baglanti!.InvokeAsync("PopImza", nonceJti, Convert.ToBase64String(imza));
        }
        catch (Exception e) { _gunluk.Uyari("aktarici", "PoP imza üretilemedi: " + e.Message); }
    }

    private async Task IstekIsle(JsonElement zarf)
    {
        // A missing msg_id still produces a reply, sent under an empty id.
        var mesajId = zarf.TryGetProperty("msg_id", out var m) ? (m.GetString() ?? "") : "";
        // The payload is a JSON string nested inside the envelope and is parsed separately. If it
        // is missing, "{}" is used, which ends up as bilinmeyen-komut with an empty komut.
        var yukMetni = zarf.TryGetProperty("yuk", out var y) ? (y.GetString() ?? "{}") : "{}";
        // cihaz_id is optional. A value that is missing or not an integer becomes null, and the
        // handshake and encrypted branches then return an error.
        long? cihazId = zarf.TryGetProperty("cihaz_id", out var c) && c.TryGetInt64(out var cid)
            ? cid : null;
        // If IslemDurumu is not registered, islem is null and nothing is tracked. Otherwise the
        // finally block disposes it even when sending fails.
        var islem = _hizmet.GetService<IslemDurumu>()
                        ?.AktariciKritikIstekBaslat();
        try
        {
        object yanit;
        try
        {
            using var yk = JsonDocument.Parse(yukMetni);
            var komut = yk.RootElement.TryGetProperty("komut", out var k) ? (k.GetString() ?? "") : "";
            // Only el-sikisma and sifreli use the device's Noise session. saglik, panel and rapor
            // are answered in plaintext.
            yanit = komut switch
            {
                "el-sikisma" => ElSikismaCevabiHazirla(yk.RootElement, cihazId),
                "sifreli" => SifreliIstekIsle(yk.RootElement, cihazId),
                // açık metin komutlar:
                "saglik" => new { durum = "ayakta", zaman = DateTime.UtcNow.ToString("o") },
                "panel" => PanelCevabiHazirla(yk.RootElement),
                "rapor" => RaporCevabiHazirla(yk.RootElement),
                _ => new { hata = "bilinmeyen-komut", komut },
            };
        }
        catch (Exception e) { yanit = new { hata = "yuk-cozulemedi", ayrinti = e.Message }; }

            try
            {
                // Every path sends a Cevap, including error objects, so the relay always gets a
                // reply for the msg_id.
                await _baglanti!.InvokeAsync("Cevap", mesajId,
                    JsonSerializer.Serialize(yanit, TunelJson));
            }
            catch (Exception e)
            {
                _gunluk.Uyari("aktarici", "Cevap gönderilemedi (" + mesajId + "): " + e.Message);
            }
        }
        finally { islem?.Dispose(); }
    }

    /// <summary>'Kapan' zarfını uygular: sebep 'dukkan-dusur' ise ve hizmet ayaktaysa kısa bir
    /// beklemeden sonra bağlantı yeniden kurulur; diğer durumlarda bağlantı durdurulur.</summary>
    private async Task KapanIsle(JsonElement zarf)
    {
        // Any reason other than "dukkan-dusur", and any shutdown in progress, only stops the
        // connection. A deliberate StopAsync does not trigger automatic reconnect.
        var sebep = zarf.TryGetProperty("sebep", out var s) ? (s.GetString() ?? "") : "";
        if (sebep != "dukkan-dusur" || _iptal is null || _iptal.IsCancellationRequested)
        {
            try { if (_baglanti is not null) await _baglanti.StopAsync(); }
            catch (Exception e) { _gunluk.Uyari("aktarici", "Aktarıcı kapatma uygulanamadı: " + e.Message); }
            return;
        }
        try
        {
            // If cancellation happens during the wait or the reconnect, the exception is caught
            // and the method exits quietly.
            await Task.Delay(TimeSpan.FromSeconds(2), _iptal.Token);
            await YenidenBaglan();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Panel: seçili döneme göre PanelServisi hesabı; veri zamanı ve kaynak eklenir.</summary>
    private object PanelCevabiHazirla(JsonElement yuk)
    {
        try
        {
            // A new scope is created per request, so scoped services are resolved and disposed
            // within this call.
            using var scope = _hizmet.CreateScope();
            var kanonik = scope.ServiceProvider.GetRequiredService<KanonikVeriSaglayici>();
            // Olustur returns null with a reason when data is unavailable. The fallback text
            // covers a null reason.
            var veri = kanonik.Olustur(out var neden);
            if (veri is null) return new { hata = neden ?? "veri sağlayıcı hazır değil" };

            // donem is read with GetString, which throws if the value is not a string. That lands
            // in the catch below, while bas and bit go through MetinAl and are dropped if they are
            // not strings.
            string? donem = yuk.TryGetProperty("donem", out var dm) ? dm.GetString() : null;
            var parametreler = new Dictionary<string, object?> { ["donem"] = donem, ["bas"] = MetinAl(yuk, "bas"), ["bit"] = MetinAl(yuk, "bit"), ["kdv"] = null };
            var filtre = Parametre.Filtre(parametreler);
            var donemSecim = DonemHesap.Ayrıştır(donem);
            // A custom period is labelled with both ends at day precision. Named periods get the
            // short label plus the range at month precision.
            string donemEtik = donemSecim == DonemSecim.Ozel
                ? filtre.Başlangıç.ToString("yyyy-MM-dd") + " → " + filtre.Bitiş.ToString("yyyy-MM-dd")
                : DonemHesap.KısaEtiket(donemSecim) + " (" + filtre.Başlangıç.ToString("yyyy-MM") + " → " + filtre.Bitiş.ToString("yyyy-MM") + ")";

            var panel = PanelServisi.Hesapla(veri, filtre, donemEtik);

            // The with expression copies the panel record with the data timestamp in round-trip
            // "o" format, or null when unknown, and the data source filled in.
            return panel with { veriZamani = kanonik.VeriZamanıUtc?.ToString("o"), kaynak = kanonik.Kaynak };
        }
        catch (Exception e) { return new { hata = "panel hatası: " + e.Message }; }
    }

    /// <summary>Rapor: id'ye göre raporu çalıştırır; metadata, sonuç, veri zamanı ve kaynak döner.</summary>
    private object RaporCevabiHazirla(JsonElement yuk)
    {
        try
        {
            // If id is present but not a string, GetString throws and the error comes back as
            // rapor hatası.
            var id = yuk.TryGetProperty("id", out var i) ? (i.GetString() ?? "") : "";
            if (string.IsNullOrWhiteSpace(id))
                return new { hata = "rapor id verilmedi" };

            using var scope = _hizmet.CreateScope();
            var kayit = scope.ServiceProvider.GetRequiredService<RaporRegistry>();
            // The report is looked up before the data is built, so an unknown id does not trigger
            // a data build.
            var motor = kayit.Bul(id);
            if (motor is null) return new { hata = "'" + id + "' adlı rapor yok." };
            var kanonik = scope.ServiceProvider.GetRequiredService<KanonikVeriSaglayici>();
            var veri = kanonik.Olustur(out var neden);
            if (veri is null) return new { hata = neden ?? "veri sağlayıcı hazır değil" };

            var parametreler = new Dictionary<string, object?>
            {
                ["bas"] = MetinAl(yuk, "bas"),
                ["bit"] = MetinAl(yuk, "bit"),
                ["donem"] = MetinAl(yuk, "donem"),
                ["kdv"] = KdvAl(yuk),
                ["magazalar"] = MagazalarAl(yuk),
            };

            var sonuc = motor.Çalıştır(veri, parametreler);
            // The engine's own Guvenilir value is always replaced by the verification status
            // stored for this report id.
            sonuc = sonuc with{ Guvenilir = DogrulamaDurumu.Onaylı(motor.Metadata.Id) };
            return new
            {
                metadata = motor.Metadata, sonuc,
                veriZamani = kanonik.VeriZamanıUtc?.ToString("o"), kaynak = kanonik.Kaynak,
            };
        }
        catch (Exception e) { return new { hata = "rapor hatası: " + e.Message }; }
    }

    /// <summary>
    /// Values of other JSON kinds, such as numbers and null, give null instead of throwing.
    /// </summary>
    private static string? MetinAl(JsonElement yuk, string ad) =>
        yuk.TryGetProperty(ad, out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;

    /// <summary>
    /// Booleans and strings are passed through. A missing kdv and other kinds, such as numbers or
    /// null, become null.
    /// </summary>
    private static object? KdvAl(JsonElement yuk)
    {
        if (!yuk.TryGetProperty("kdv", out var kd)) return null;
        return kd.ValueKind switch
        {
            JsonValueKind.True => true, JsonValueKind.False => false,
            JsonValueKind.String => kd.GetString(),
            _ => null,
        };
    }

    /// <summary>
    /// Elements that are not numbers within int range are skipped silently. For example, [3, "4",
    /// 5.5, 7] gives [3, 7]. A list that ends up empty gives null, so a list with only invalid
    /// entries means no store filter.
    /// </summary>
    private static List<int>? MagazalarAl(JsonElement yuk)
    {
        if (!yuk.TryGetProperty("magazalar", out var m) || m.ValueKind != JsonValueKind.Array) return null;
        var liste = new List<int>();
        foreach (var e in m.EnumerateArray())
        {
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n)) liste.Add(n);
        }
        return liste.Count > 0 ? liste : null;
    }

    /// <summary>Noise IK el sıkışması: istemcinin m1'inden m2 üretir. Telefonun statik anahtar izi
    /// yerel allowlist'te bu cihaza ait ve aktif değilse reddedilir; değilse oturum cihaz için saklanır.</summary>
    private object ElSikismaCevabiHazirla(JsonElement yuk, long? cihazId)
    {
        // Sessions are keyed by device id, so there is nowhere to store one without it.
        if (cihazId is null) return new { hata = "cihaz-id-yok" };
        var m1B64 = yuk.TryGetProperty("m1", out var mm) ? (mm.GetString() ?? "") : "";
        byte[] m1;
        // B64Coz accepts both base64url and standard base64. Bad input returns m1-bicim without
        // touching any session.
        try { m1 = B64Coz(m1B64); }
        catch { return new { hata = "m1-bicim" }; }

        var anahtarci = _hizmet.GetRequiredService<DukkanAnahtarcisi>();
        var allowlist = _hizmet.GetRequiredService<YerelAllowlistDepo>();

        var responder = new NoiseIKResponder();
        byte[] m2;
        var statikAnahtar = anahtarci.StatikAnahtariSagla();
        try
        {
            responder.Baslat(statikAnahtar.Ozel, null);
            m2 = responder.M2Hazirla(m1);
        }
        catch (Exception e)
        {
            responder.Dispose();
            _gunluk.Uyari("aktarici", $"IK m1 işlenemedi (cihaz {cihazId}): {e.Message}");
            return new { hata = "el-sikisma-basarisiz" };
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(statikAnahtar.Ozel); }

        // The phone's static key is only learned from m1, so authorization is checked after m2 has
        // been computed. m2 is returned only if the check passes.
        var pubTelFp = responder.PubTelefonFp();
        var yetkili = pubTelFp is null ? null : allowlist.FpIleBul(pubTelFp);
        // Three conditions must all hold: the fingerprint is in the allowlist, its status is
        // exactly "aktif" (ordinal, case-sensitive), and it belongs to the same device id as the
        // envelope. For example, a key paired to device 7 but sent with cihaz_id 8 is rejected.
        if (yetkili is null || !string.Equals(yetkili.Durum, "aktif", StringComparison.Ordinal)
            || yetkili.CihazId != cihazId.Value)
        {
            responder.Dispose();
            _gunluk.Uyari("aktarici", $"IK el sıkışma reddedildi: cihaz {cihazId} allowlist eşleşmedi.");
            return new { hata = "cihaz-yetkisiz" };
        }

        // A new handshake replaces the device's previous session and disposes it, so only the
        // latest handshake can decrypt.
        if (_oturumlar.TryRemove(cihazId.Value, out var eskiOturum))
            eskiOturum.Dispose();
        _oturumlar[cihazId.Value] = responder;

        // m2 goes back as base64url without padding.
        return new { m2 = B64UrlKodla(m2) };
    }

    /// <summary>Şifreli istek: cihazın oturumuyla 'veri' çözülür, iç komut işlenir, yanıt aynı
    /// oturumla şifrelenip döner. Çözme başarısızsa oturum düşürülür.</summary>
    private object SifreliIstekIsle(JsonElement yuk, long? cihazId)
    {
        // An encrypted request requires a prior successful handshake for the same device id.
        if (cihazId is null || !_oturumlar.TryGetValue(cihazId.Value, out var responder))
            return new { hata = "oturum-yok" };
        var veriB64 = yuk.TryGetProperty("veri", out var y) ? (y.GetString() ?? "") : "";
        byte[] cozulmus;
        // Any decode or decryption failure drops the device's session, so the phone must perform a
        // new handshake.
        try { cozulmus = responder.Coz(B64Coz(veriB64)); }
        catch
        {
            if (_oturumlar.TryRemove(cihazId.Value, out var bozukOturum))
            {
                bozukOturum.Dispose();
            }
            return new { hata = "sifre-cozulemedi" };
        }
        object icYanit;
        try
        {
            using var yk = JsonDocument.Parse(cozulmus);
            var komut = yk.RootElement.TryGetProperty("komut", out var k) ? (k.GetString() ?? "") : "";
            // The inner command set leaves out el-sikisma and sifreli, so encrypted requests
            // cannot be nested.
            icYanit = komut switch
            {
                "saglik" => new { durum = "ayakta", zaman = DateTime.UtcNow.ToString("o") },
                "panel" => PanelCevabiHazirla(yk.RootElement),
                "rapor" => RaporCevabiHazirla(yk.RootElement),
                _ => new { hata = "bilinmeyen-komut", komut },
            };
        }
        catch (Exception e) { icYanit = new { hata = "ic-yuk-cozulemedi", ayrinti = e.Message }; }

        // Error objects from the inner command are also encrypted with the session before they are
        // returned.
        var json = JsonSerializer.Serialize(icYanit, TunelJson);
        var cipher = responder.Sifrele(Encoding.UTF8.GetBytes(json));
        return new { veri = B64UrlKodla(cipher) };
    }

    private static byte[] B64Coz(string s)
    {
        // The text is mapped from base64url to standard and padding is restored. For example, a
        // length of 6 gives 6 % 4 = 2, so "==" is added. A remainder of 1 adds nothing, and
        // FromBase64String then throws FormatException. Standard base64 input passes through
        // unchanged.
        var t = s.Replace('-', '+').Replace('_', '/');
        t += (t.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(t);
    }

    /// <summary>
    /// This is the reverse mapping: padding is removed and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string B64UrlKodla(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Record properties are written in camelCase and enums as their names. The anonymous-object
    /// names are already lowercase.
    /// </summary>
    private static readonly JsonSerializerOptions TunelJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Eşleşme başlatır; aktarıcı bağlı değilse hata fırlatır.</summary>
    public async Task<PairBaslatYanit> PairBaslat(EslesmePrologueOnHazirlik onHazirlik)
    {
        // The connection is copied into a local before the state check, so a reconnect swapping
        // the field cannot affect this call.
        var hub = _baglanti;
        if (hub is null || hub.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Aktarıcı bağlı değil.");

        // Hub errors and a missing "ok" property are not caught here and reach the caller.
        var cevap = await hub.InvokeAsync<JsonElement>("EslesmeBaslat");
        var ok = cevap.GetProperty("ok").GetBoolean();
        if (!ok)
        {
            // A missing kod becomes "bilinmiyor". A kod that is present but null stays null.
            var kod = cevap.TryGetProperty("kod", out var k) ? k.GetString() : "bilinmiyor";
            return new PairBaslatYanit(false, kod, null);
        }

        // The block time is taken locally in Unix seconds when the relay answers, and the same
        // value goes into both the summary and the prologue.
        var blokZamani = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var kodKisa = cevap.GetProperty("kod_kisa").GetString()!;
        var ozet = new PairBaslatOzet(
            OturumId: cevap.GetProperty("oturum_id").GetInt64(),
            KodKisa: kodKisa,
            KodGizliB64Url: cevap.GetProperty("kod_gizli_b64").GetString()!,
            PubDukkanB64: cevap.GetProperty("pub_dukkan_b64").GetString()!,
            ExpiresInSn: cevap.GetProperty("expires_in_sn").GetInt32(),
            BlokZamani: blokZamani,
            LicenseId: onHazirlik.LicenseId,
            LicenseMachineId: onHazirlik.LicenseMachineId,
            ShopId: onHazirlik.ShopId);

        var prologue = new EslesmePrologue(
            onHazirlik.LicenseId, onHazirlik.LicenseMachineId, onHazirlik.ShopId,
            onHazirlik.ShopName, onHazirlik.InstallId, kodKisa, blokZamani);
        var yonetici = _hizmet.GetRequiredService<PairOturumYoneticisi>();
        // The local manager is set up before the method returns, so an EslesmeM1 that arrives
        // later finds the session.
        yonetici.Baslat(ozet.OturumId, ozet.KodKisa, ozet.KodGizliB64Url, ozet.PubDukkanB64,
            ozet.ExpiresInSn, prologue, onHazirlik.ShopName,
            onHazirlik.InstallId);

        return new PairBaslatYanit(true, null, ozet);
    }

    /// <summary>Eşleşme m1'i: yerel oturum yöneticisinden m2 üretilip aktarıcıya gönderilir;
    /// üretilemezse eşleşme iptal edilir.</summary>
    private async Task EslesmeM1Isle(JsonElement zarf)
    {
        try
        {
            var oturumId = zarf.GetProperty("oturum_id").GetInt64();
            var m1B64 = zarf.GetProperty("m1_b64").GetString()!;
            // This uses the unpadded base64url decoder from System.Buffers.Text, not B64Coz.
            var m1 = Base64Url.DecodeFromChars(m1B64.AsSpan());

            var yonetici = _hizmet.GetRequiredService<PairOturumYoneticisi>();
            // A null m2 means the local session refused the message, and the relay is told to
            // cancel.
            var m2 = yonetici.M2Hazirla(oturumId, m1);
            if (m2 is null)
            {
                _gunluk.Uyari("eslesme", $"m2 üretilemedi, akış iptal (oturum {oturumId}).");
                await _baglanti!.InvokeAsync("EslesmeIptal", oturumId);
                return;
            }

            var m2B64 = Base64Url.EncodeToString(m2);
            await _baglanti!.InvokeAsync("EslesmeM2", oturumId, m2B64);
        }
        catch (Exception e)
        {
            _gunluk.Uyari("eslesme", "EslesmeM1 işleme hatası: " + e.Message);
        }
    }

    /// <summary>Eşleşme m3'ü: yerel oturum yöneticisinde doğrulanır; doğrulanamazsa eşleşme
    /// iptal edilir.</summary>
    private Task EslesmeM3Isle(JsonElement zarf)
    {
        try
        {
            var oturumId = zarf.GetProperty("oturum_id").GetInt64();
            var m3B64 = zarf.GetProperty("m3_b64").GetString()!;
            var m3 = Base64Url.DecodeFromChars(m3B64.AsSpan());

            var yonetici = _hizmet.GetRequiredService<PairOturumYoneticisi>();
            var basarili = yonetici.M3Tamamla(oturumId, m3);
            if (!basarili)
            {
                _gunluk.Uyari("eslesme", $"m3 doğrulanamadı (prologue mismatch?); akış iptal (oturum {oturumId}).");
                // The cancel is sent without awaiting, and the handler completes synchronously.
                _ = _baglanti!.InvokeAsync("EslesmeIptal", oturumId);
            }
        }
        catch (Exception e)
        {
            _gunluk.Uyari("eslesme", "EslesmeM3 işleme hatası: " + e.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>Aktarıcı eşleşmenin tamamlandığını bildirdiğinde yerel oturum kapatılır.</summary>
    private Task EslesmeTamamlandiIsle(JsonElement zarf)
    {
        try
        {
            var oturumId = zarf.GetProperty("oturum_id").GetInt64();
            var yonetici = _hizmet.GetRequiredService<PairOturumYoneticisi>();
            yonetici.Tamamlandi(oturumId);
            _gunluk.Bilgi("eslesme", $"Eşleşme tamamlandı (oturum {oturumId}).");
        }
        catch (Exception e)
        {
            _gunluk.Uyari("eslesme", "EslesmeTamamlandi işleme hatası: " + e.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>Aktarıcıdan gelen cihaz iptal bildirimi: cihaz yerel allowlist'te iptal edilir.</summary>
    private Task CihazIptalBildirimiIsle(JsonElement zarf)
    {
        try
        {
            var cihazId = zarf.GetProperty("cihaz_id").GetInt64();
            var allowlist = _hizmet.GetRequiredService<YerelAllowlistDepo>();
            // The revocation reason is fixed, whatever the envelope contains.
            allowlist.Iptal(cihazId, "kullanici-self-revoke");
            _gunluk.Bilgi("eslesme", $"Cihaz {cihazId} 'kullanici-self-revoke' ile yerel allowlist'te iptal edildi.");
        }
        catch (Exception e)
        {
            _gunluk.Uyari("eslesme", "CihazIptalBildirimi işleme hatası: " + e.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>Eşleşme onayı: aktarıcıya EslesmeOnayla gönderilir, dönen cihaz id ile yerel
    /// allowlist kaydı tamamlanır.</summary>
    public async Task<PairOnaylaYanit> PairOnayla(long oturumId, string takmaAd, string platform)
    {
        var hub = _baglanti;
        if (hub is null || hub.State != HubConnectionState.Connected)
            return new PairOnaylaYanit(false, "aktarici-yok", null);

        var yonetici = _hizmet.GetRequiredService<PairOturumYoneticisi>();
        // A null result means the session is not at the approval stage.
        var onay = yonetici.OnayParametreleriOku(oturumId);
        if (onay is null)
            return new PairOnaylaYanit(false, "asama-uyumsuz", null);

        JsonElement cevap;
        try
        {
            // The handshake hash in hex and the phone's public key are sent along with the
            // user-supplied name and platform.
            cevap = await hub.InvokeAsync<JsonElement>(
                "EslesmeOnayla", oturumId, onay.HHex, onay.PubTelefonB64Url, takmaAd, platform);
        }
        catch (Exception e)
        {
            _gunluk.Uyari("eslesme", "EslesmeOnayla başarısız: " + e.Message);
            return new PairOnaylaYanit(false, "relay-hata", null);
        }

        // A missing "ok" or "cihaz_id" is not caught here and throws to the caller.
        var ok = cevap.GetProperty("ok").GetBoolean();
        if (!ok)
        {
            var kod = cevap.TryGetProperty("kod", out var k) ? k.GetString() : "bilinmiyor";
            return new PairOnaylaYanit(false, kod, null);
        }

        var cihazId = cevap.GetProperty("cihaz_id").GetInt64();

        // Even when the local write is refused, the relay-assigned device id is returned, so the
        // caller knows a relay-side record exists.
        var sonuc = yonetici.OnaylaTamamla(oturumId, cihazId, takmaAd, platform);
        if (!sonuc.Eklendi)
        {
            _gunluk.Uyari("eslesme", "Yerel allowlist write reddedildi (" + sonuc.Sebep + "); token üretildi ama yerel kayıt yok.");
            return new PairOnaylaYanit(false, "yerel-allowlist", cihazId);
        }

        return new PairOnaylaYanit(true, null, cihazId);
    }

    /// <summary>Eşleşme oturumunu yerelde iptal eder ve bağlıysa aktarıcıya bildirir.</summary>
    public async Task<bool> PairIptal(long oturumId)
    {
        var yonetici = _hizmet.GetRequiredService<PairOturumYoneticisi>();
        // The local cancel happens first and does not depend on the connection. With no connection
        // the method returns true. It returns false only when the hub call throws.
        yonetici.Iptal("kullanici");

        try
        {
            if (_baglanti is not null && _baglanti.State == HubConnectionState.Connected)
                await _baglanti.InvokeAsync("EslesmeIptal", oturumId);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Aktarıcıdan cihazı çıkarır; bağlı değilse ya da başarısızsa false döner.</summary>
    public async Task<bool> CihazCikar(long cihazId)
    {
        var hub = _baglanti;
        if (hub is null || hub.State != HubConnectionState.Connected)
            return false;

        try
        {
            var cevap = await hub.InvokeAsync<JsonElement>("CihazCikar", cihazId);
            // The result is true only if "ok" is present and true. A non-boolean "ok" throws, is
            // caught below, and gives false.
            return cevap.TryGetProperty("ok", out var o) && o.GetBoolean();
        }
        catch (Exception e)
        {
            _gunluk.Uyari("eslesme", "CihazCikar başarısız: " + e.Message);
            return false;
        }
    }

    /// <summary>Yerel eşleşme oturumunun durumu.</summary>
    public PairOturumOzet PairDurum()
    {
        var yonetici = _hizmet.GetRequiredService<PairOturumYoneticisi>();
        return yonetici.DurumOku();
    }

    /// <summary>Bağlıysa güncel relay jetonunu aktarıcıya bildirir.</summary>
    public async Task JetonTazeleyiBildir()
    {
        try
        {
            var hub = _baglanti;
            if (hub is null || hub.State != HubConnectionState.Connected) return;
            var jeton = _lisans.RelayJetonuOku();
            // With no token, nothing is sent and nothing is logged.
            if (string.IsNullOrEmpty(jeton)) return;
            await hub.InvokeAsync("JetonTazele", jeton);
        }
        catch (Exception e)
        {
            _gunluk.Uyari("aktarici", "JetonTazele bildirimi başarısız: " + e.Message);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The token is cancelled first, so retry loops and the Kapan reconnect wait end before the
        // connection is stopped.
        _iptal?.Cancel();
        if (_baglanti is not null)
        {
            try { await _baglanti.StopAsync(cancellationToken); }
            catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Every stored Noise session is disposed before the map is cleared.
        foreach (var oturum in _oturumlar.Values)
            oturum.Dispose();
        _oturumlar.Clear();

        _iptal?.Dispose();
        if (_baglanti is not null) await _baglanti.DisposeAsync();
    }
}
