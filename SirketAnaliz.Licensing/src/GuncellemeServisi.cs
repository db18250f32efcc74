/*
 * Checks for and downloads desktop updates through Velopack, using the feed address and channel
 * that the licence manager supplies. KontrolEt builds a new UpdateManager on each check that has a
 * feed address, keeps the update it finds, and stores the resulting state in _sonDurum.
 * IndirHazirla reuses that manager and pending update, and runs a check first if either is
 * missing. Telemetry errors are swallowed so that they never interrupt the update flow.
 */
using Velopack;
using Velopack.Sources;

namespace SirketAnaliz.Licensing;

/// <summary>Uygulamanın Velopack güncellemesi için ince adaptör.</summary>
public sealed class GuncellemeServisi : IGuncellemeServisi
{
    private readonly ILisansYonetici _lisans;
    private readonly TelemetryIstemci? _telemetry;
    private readonly TimeProvider _saat;
    private readonly string _currentSurum;

    /// <summary>
    /// KontrolEt sets these two fields and IndirHazirla consumes them; if either is null,
    /// IndirHazirla checks the feed first.
    /// </summary>
    private UpdateManager? _yonetici;
    private UpdateInfo? _bekleyenGuncelleme;
    private GuncellemeDurum _sonDurum;

    public GuncellemeServisi(ILisansYonetici lisans, string currentSurum, TelemetryIstemci? telemetry = null, TimeProvider? saat = null)
    {
        _lisans = lisans;
        _telemetry = telemetry;
        _saat = saat ?? TimeProvider.System;
        _currentSurum = currentSurum;
        _sonDurum = BoşDurum();
    }

    public GuncellemeDurum SonDurum => _sonDurum;

    public async Task<GuncellemeDurum> KontrolEt(CancellationToken ct = default)
    {
        var bilgi = _lisans.GuncellemeBilgisiniOku();
        // Without a feed address no check is made; the state still carries the version-lock result
        // but is not ready to download.
        if (bilgi?.FeedBaseUrl is null)
        {
            return _sonDurum = DurumYap(bilgi, indirmeyeHazir: false);
        }

        try
        {
            var seçenek = new UpdateOptions
            {
                ExplicitChannel = bilgi.Channel,
                AllowVersionDowngrade = false,
            };
            var kaynak = new SimpleWebSource(bilgi.FeedBaseUrl);
            _yonetici = new UpdateManager(kaynak, seçenek);

            var yeni = await _yonetici.CheckForUpdatesAsync().ConfigureAwait(false);
            _bekleyenGuncelleme = yeni;
            // The state is ready only when Velopack reports a target full release; a null result,
            // meaning no newer version, gives false.
            return _sonDurum = DurumYap(bilgi, indirmeyeHazir: yeni?.TargetFullRelease is not null);
        }
        catch (Exception e)
        {
            // A failed check does not throw; it records a "check_failed" event and returns a state
            // that is not ready.
            await TelemetriYutarak("check_failed", err: e.Message);
            return _sonDurum = DurumYap(bilgi, indirmeyeHazir: false);
        }
    }

    public async Task<GuncellemeDurum> IndirHazirla(CancellationToken ct = default)
    {
        if (_yonetici is null || _bekleyenGuncelleme is null)
        {
            await KontrolEt(ct).ConfigureAwait(false);
            // If the pending update is still null after the forced check, nothing can be
            // downloaded, so the state from that check is returned.
            if (_yonetici is null || _bekleyenGuncelleme is null)
            {
                return _sonDurum;
            }
        }

        var hedef = _bekleyenGuncelleme.TargetFullRelease.Version.ToString();
        await TelemetriYutarak("download_started", toV: hedef);
        try
        {
            await _yonetici.DownloadUpdatesAsync(_bekleyenGuncelleme, progress: null, cancelToken: ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            await TelemetriYutarak("download_failed", toV: hedef, err: e.Message);
            // Clearing the pending update makes the next call check the feed again before
            // retrying; the returned state is no longer ready to download.
            _bekleyenGuncelleme = null;
            return _sonDurum = _sonDurum with { IndirmeyeHazir = false };
        }

        return _sonDurum;
    }

    private GuncellemeDurum DurumYap(GuncellemeBilgi? bilgi, bool indirmeyeHazir)
    {
        // The version lock is evaluated against the time from the injected clock, so tests can fix
        // "now".
        var durum = SurumKilidi.Değerlendir(_currentSurum, bilgi, _saat.GetUtcNow());
        return new GuncellemeDurum(
            _currentSurum,
            bilgi?.LatestDesktopVersion,
            bilgi?.MinAllowedDesktop,
            bilgi?.RecommendedBelowDesktop,
            bilgi?.Channel ?? "stable",
            indirmeyeHazir,
            durum,
            bilgi?.Sha256,
            bilgi?.FeedBaseUrl);
    }

    /// <summary>
    /// Starting state before any check: no remote data, and the version counts as current without
    /// consulting SurumKilidi.
    /// </summary>
    private GuncellemeDurum BoşDurum() =>
        new GuncellemeDurum(_currentSurum, null, null, null, "stable", false, SurumDurumu.Guncel, null, null);

    private async Task TelemetriYutarak(string olay, string? fromV = null, string? toV = null, string? err = null)
    {
        if (_telemetry is null)
        {
            return;
        }

        try
        {
            await _telemetry.Yaz(olay, fromV, toV, err).ConfigureAwait(false);
        }
        catch
        {
            // Telemetri hiçbir koşulda kullanıcı akışını durdurmaz.
        }
    }
}
