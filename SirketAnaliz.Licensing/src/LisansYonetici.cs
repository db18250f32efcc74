/*
 * Keeps a device's license state in the secret store and builds a LisansBilgi from it. DurumOku
 * works offline. It checks in turn for a key and token, a stored permanent rejection, a clock set
 * back behind the last server time or local check time, and then verifies the token against each
 * machine ID candidate. Aktive and Doğrula go through ÇevrimiçiAdım, which calls the server. On
 * success it stores the key, tokens, server time and update info, on failure it records permanent
 * rejections, and at the end it re-reads the state through DurumOku. SerbestBırak releases the
 * machine on the server and only then wipes the stored license entries.
 */
using System.Text.Json;

namespace SirketAnaliz.Licensing;

public sealed class LisansYonetici : ILisansYonetici
{
    /// <summary>
    /// Store entry names. YerelLisansıTemizle deletes all of these except GuncellemeBilgiAd.
    /// </summary>
    private const string AnahtarAd = "lisans_anahtari";
    private const string JetonAd = "lisans_jeton";
    private const string RelayJetonAd = "lisans_relay_jeton";
    private const string SunucuZamanAd = "lisans_sunucu_zamani";
    private const string SonYerelKontrolAd = "lisans_son_yerel_kontrol";
    private const string SonRetKoduAd = "lisans_son_ret_kodu";
    private const string SonRetMesajAd = "lisans_son_ret_mesaji";
    private const string SonRetZamanAd = "lisans_son_ret_zamani";
    private const string MakineIdAd = "lisans_makine_id";
    private const string PlanAd = "lisans_plan";
    private const string GuncellemeBilgiAd = "lisans_guncelleme_bilgi";
    private const string DemoPlan = "demo";

    /// <summary>
    /// The device clock may lag the stored server time or the last local check by at most five
    /// minutes. Any larger lag locks the license in DurumOku.
    /// </summary>
    private static readonly TimeSpan GeriSarmaToleransı = TimeSpan.FromMinutes(5);
    /// <summary>
    /// How long after the last successful local check a token that fails verification still gives
    /// ÇevrimdışıTolerans instead of Kilitli.
    /// </summary>
    private static readonly TimeSpan BozukJetonToleransı = TimeSpan.FromDays(7);

    /// <summary>
    /// Server error codes treated as permanent. Once one is stored, DurumOku reports Kilitli
    /// without verifying the token, until a successful online step clears it.
    /// </summary>
    private static readonly HashSet<string> KalıcıRetKodları = new()
    {
        "invalid_key",
        "license_suspended",
        "license_cancelled",
        "subscription_expired",
        "machine_not_authorized",
    };

    private readonly IGizliDepo _depo;
    private readonly JetonDogrulayici _doğrulayıcı;
    private readonly ILisansApiIstemci _api;
    /// <summary>
    /// Current and legacy machine ID providers. Both are tried as candidates when the token is
    /// verified.
    /// </summary>
    private readonly Func<string> _makineKimliği;
    private readonly Func<string> _eskiMakineKimliği;
    private readonly TimeProvider _saat;
    /// <summary>
    /// Optional public key providers, invoked again on every activation or validation call. A null
    /// provider sends no key.
    /// </summary>
    private readonly Func<string?>? _popPubKeyB64;
    private readonly Func<string?>? _noisePubKeyB64;

    public LisansYonetici(
        IGizliDepo depo,
        ILisansApiIstemci api,
        JetonDogrulayici? doğrulayıcı = null,
        Func<string>? makineKimliği = null,
        Func<string>? eskiMakineKimliği = null,
        TimeProvider? saat = null,
        Func<string?>? popPubKeyB64 = null,
        Func<string?>? noisePubKeyB64 = null)
    {
        _depo = depo;
        _api = api;
        _doğrulayıcı = doğrulayıcı ?? new JetonDogrulayici(null, null);
        _makineKimliği = makineKimliği ?? MakineKimligi.Üret;
        _eskiMakineKimliği = eskiMakineKimliği ?? MakineKimligi.ÜretEski;
        _saat = saat ?? TimeProvider.System;
        _popPubKeyB64 = popPubKeyB64;
        _noisePubKeyB64 = noisePubKeyB64;
    }

    /// <summary>
    /// Checks only that both entries exist via Var. DurumOku also treats empty values as missing
    /// and verifies the token.
    /// </summary>
    public bool AktivasyonGerekliMi => !_depo.Var(AnahtarAd) || !_depo.Var(JetonAd);

    /// <summary>
    /// The order of checks matters: missing credentials, then a stored permanent rejection, then
    /// clock rollback, then token verification. Because of this order, a rejected license stays
    /// locked even while its token would still verify.
    /// </summary>
    public LisansBilgi DurumOku()
    {
        var anahtar = _depo.Oku(AnahtarAd);
        var jeton = _depo.Oku(JetonAd);
        if (string.IsNullOrEmpty(anahtar) || string.IsNullOrEmpty(jeton))
        {
            return new LisansBilgi(LisansDurum.AktivasyonGerekli, "Lisans anahtarı girilmesi gerekiyor.",
                null, null, null, null, null, false, null);
        }

        var kalıcıRet = KalıcıRetOku();
        if (kalıcıRet is not null)
        {
            return kalıcıRet;
        }

        // A rollback check runs before verification, so a backdated clock cannot make an expired
        // token pass.
        var şuAn = _saat.GetUtcNow();
        if (SaatGeriAlınmışMı(şuAn))
        {
            return new LisansBilgi(LisansDurum.Kilitli,
                "Cihaz saati geri alınmış görünüyor. İnternete bağlanıp doğrulayın.",
                null, null, null, null, "clock_rollback", false, null);
        }

        try
        {
            // The machine ID that matched is stored, so later MakineAdayları and
            // AktifMakineKimliği try it first. The last local check time also moves forward.
            var claim = DoğrulaMakineAdaylarıyla(jeton, anahtar, şuAn);
            _depo.Yaz(MakineIdAd, claim.MachineId);
            _depo.Yaz(PlanAd, claim.Plan);
            YerelKontrolYaz(şuAn);

            var demo = string.Equals(claim.Plan, DemoPlan, StringComparison.OrdinalIgnoreCase);
            // Counts whole days left by UTC calendar day number, floored at zero. For example, a
            // valid-until day number of 100 checked on day 97 gives 3, and any past day gives 0.
            var kalanGün = Math.Max(0,
                claim.SubscriptionValidUntil.DayNumber - DateOnly.FromDateTime(şuAn.UtcDateTime).DayNumber);

            return new LisansBilgi(LisansDurum.Aktif,
                demo ? "Deneme sürümü etkin." : "Lisans geçerli.",
                claim.Customer, claim.Plan, claim.SubscriptionValidUntil, claim.Expires, null, demo, kalanGün);
        }
        catch (JetonGeçersizException ex)
        {
            // Tolerance applies only if the last local check parses, is less than seven days old
            // and is not in the future. For example, a check three days ago gives
            // ÇevrimdışıTolerans, and one eight days ago gives Kilitli.
            if (DateTimeOffset.TryParse(_depo.Oku(SonYerelKontrolAd), out var sonKontrol)
                && şuAn - sonKontrol < BozukJetonToleransı
                && şuAn >= sonKontrol)
            {
                return new LisansBilgi(LisansDurum.ÇevrimdışıTolerans,
                    "Lisans dosyası okunamadı; geçici tolerans süresi etkin. İlk fırsatta internete bağlanıp doğrulayın.",
                    null, null, null, null, "token_invalid", false, null);
            }

            return new LisansBilgi(LisansDurum.Kilitli,
                ex.Message + " İnternete bağlanıp lisansı doğrulayın.",
                null, null, null, null, "token_invalid", false, null);
        }
    }

    /// <summary>
    /// The trimmed key is both sent and, on success, stored. Activation always uses the freshly
    /// computed current machine ID, not the stored one.
    /// </summary>
    public Task<LisansBilgi> Aktive(string lisansAnahtarı, string sürüm)
        => ÇevrimiçiAdım(
            () => _api.Aktive(lisansAnahtarı.Trim(), _makineKimliği(), sürüm, _popPubKeyB64?.Invoke(), _noisePubKeyB64?.Invoke()),
            lisansAnahtarı.Trim());

    /// <summary>
    /// Validates with the stored key and the machine ID that last matched the token, and forwards
    /// saglik as extra fields.
    /// </summary>
    public Task<LisansBilgi> Doğrula(string sürüm, IReadOnlyDictionary<string, object>? saglik = null)
    {
        var anahtar = _depo.Oku(AnahtarAd);
        if (string.IsNullOrEmpty(anahtar))
        {
            return Task.FromResult(new LisansBilgi(LisansDurum.AktivasyonGerekli, "Lisans anahtarı girilmesi gerekiyor.",
                null, null, null, null, null, false, null));
        }

        return ÇevrimiçiAdım(
            () => _api.Doğrula(anahtar, AktifMakineKimliği(), sürüm, _popPubKeyB64?.Invoke(), _noisePubKeyB64?.Invoke(), saglik),
            anahtar);
    }

    public string RelayJetonuOku() => _depo.Oku(RelayJetonAd);

    public string MasaustuJetonuOku() => _depo.Oku(JetonAd);

    /// <summary>
    /// Returns stored update info only if it deserializes and was checked within the last seven
    /// days. Otherwise, including for malformed JSON, it returns null.
    /// </summary>
    public GuncellemeBilgi? GuncellemeBilgisiniOku()
    {
        var json = _depo.Oku(GuncellemeBilgiAd);
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            var bilgi = JsonSerializer.Deserialize<GuncellemeBilgi>(json);
            if (bilgi is null)
            {
                return null;
            }

            if (_saat.GetUtcNow() - bilgi.KontrolEdildi > TimeSpan.FromDays(7))
            {
                return null;
            }

            return bilgi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the server's desktop update details. A response with no desktop section leaves earlier
    /// stored info as it is.
    /// </summary>
    private void GuncellemeBilgisiniYaz(GuncellemeYanit? yanit)
    {
        if (yanit?.Desktop is null)
        {
            return;
        }

        // A missing or unparsable check time leaves the default value, which is then replaced by
        // now. This restarts the seven-day freshness window in GuncellemeBilgisiniOku.
        DateTimeOffset.TryParse(yanit.CheckedAt, out var kontrolEdildi);
        if (kontrolEdildi == default)
        {
            kontrolEdildi = _saat.GetUtcNow();
        }

        // Stays null when absent or unparsable, which turns off the deadline-based hard lock in
        // SurumKilidi.
        DateTimeOffset? zorunluSonra = null;
        if (DateTimeOffset.TryParse(yanit.Desktop.MandatoryAfter, out var zorunlu))
        {
            zorunluSonra = zorunlu;
        }

        var bilgi = new GuncellemeBilgi(
            yanit.Channel, kontrolEdildi, yanit.Desktop.Latest, yanit.Desktop.FeedBaseUrl,
            yanit.Desktop.MinAllowed, yanit.Desktop.RecommendedBelow, zorunluSonra, yanit.Desktop.Sha256);

        // A failed write is ignored, so the online step still goes on to return the new license
        // status.
        try
        {
            _depo.Yaz(GuncellemeBilgiAd, JsonSerializer.Serialize(bilgi));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Needs both the key and the token locally. Local data is wiped only after the server
    /// confirms, so a rejected or unreachable release leaves the license in place.
    /// </summary>
    public async Task<LisansBilgi> SerbestBırak(string sürüm)
    {
        var anahtar = _depo.Oku(AnahtarAd);
        var jeton = _depo.Oku(JetonAd);
        if (string.IsNullOrEmpty(anahtar) || string.IsNullOrEmpty(jeton))
        {
            return new LisansBilgi(LisansDurum.AktivasyonGerekli, "Bu makinede kayıtlı lisans yok.",
                null, null, null, null, null, false, null);
        }

        try
        {
            // Sends the machine ID that last matched the token, falling back to the current one.
            var yanit = await _api.SerbestBırak(anahtar, AktifMakineKimliği(), jeton).ConfigureAwait(false);
            if (!yanit.Ok)
            {
                return new LisansBilgi(LisansDurum.Kilitli, yanit.Message ?? "Lisans serbest bırakılamadı.",
                    null, null, null, null, yanit.Error, false, null);
            }
        }
        catch (AğHatasıException)
        {
            // The current offline status is returned, with a message saying the server did not
            // release the machine.
            return DurumOku() with { Mesaj = "Lisans sunucusuna ulaşılamadı; bu makine sunucuda serbest bırakılmadı." };
        }

        // Wipes the local license data only after the server confirmed the release.
        YerelLisansıTemizle();
        return new LisansBilgi(LisansDurum.AktivasyonGerekli,
            "Makine serbest bırakıldı. Yeni lisans aktivasyonu yapılabilir.",
            null, null, null, null, null, false, null);
    }

    /// <summary>
    /// Shared online flow for activation and validation. anahtar is the key to store on success and
    /// to compare before a permanent rejection is recorded.
    /// </summary>
    private async Task<LisansBilgi> ÇevrimiçiAdım(Func<Task<ApiYanit>> çağrı, string anahtar)
    {
        ApiYanit yanit;
        try
        {
            yanit = await çağrı().ConfigureAwait(false);
        }
        catch (AğHatasıException)
        {
            // With a stored token, an Aktif status is downgraded to ÇevrimdışıTolerans, and any
            // other status is returned unchanged. Without a token, activation is required.
            if (_depo.Var(JetonAd))
            {
                var mevcut = DurumOku();
                if (mevcut.Durum != LisansDurum.Aktif)
                {
                    return mevcut;
                }

                return mevcut with
                {
                    Durum = LisansDurum.ÇevrimdışıTolerans,
                    Mesaj = "İnternet yok; lisans çevrimdışı tolerans süresinde geçerli.",
                };
            }

            return new LisansBilgi(LisansDurum.AktivasyonGerekli,
                "Lisans sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edin.",
                null, null, null, null, "network", false, null);
        }

        // A response counts as failed if it is not Ok or if it has no desktop token.
        if (!yanit.Ok || string.IsNullOrEmpty(yanit.TokenDesktop))
        {
            // The demo flag comes from the plan stored by an earlier successful verification, so
            // an expired trial gets its own message.
            var demo = string.Equals(_depo.Oku(PlanAd), DemoPlan, StringComparison.OrdinalIgnoreCase);
            var mesaj = yanit.Error == "subscription_expired" && demo
                ? "Deneme süreniz doldu — satın almak için iletişime geçin."
                : yanit.Message ?? "Lisans doğrulanamadı.";

            // A permanent rejection is recorded only for the key already stored, so a rejected key
            // entered during activation does not lock an existing license.
            if (KalıcıRetMi(yanit.Error) && string.Equals(_depo.Oku(AnahtarAd), anahtar, StringComparison.Ordinal))
            {
                KalıcıRetYaz(yanit.Error, mesaj);
            }

            return new LisansBilgi(LisansDurum.Kilitli, mesaj, null, null, null, null, yanit.Error, demo, null);
        }

        // Clears any earlier permanent rejection before saving. Otherwise DurumOku would still
        // report Kilitli.
        KalıcıRetTemizle();
        _depo.Yaz(AnahtarAd, anahtar);
        _depo.Yaz(JetonAd, yanit.TokenDesktop);
        // The relay token and server time are overwritten only when present, so earlier values
        // survive a response without them.
        if (!string.IsNullOrEmpty(yanit.TokenRelay))
        {
            _depo.Yaz(RelayJetonAd, yanit.TokenRelay);
        }

        if (!string.IsNullOrEmpty(yanit.ServerTime))
        {
            _depo.Yaz(SunucuZamanAd, yanit.ServerTime);
        }

        GuncellemeBilgisiniYaz(yanit.Update);
        // The final status comes from verifying the newly stored token offline, so a token that
        // does not verify still gives Kilitli or tolerance.
        return DurumOku();
    }

    /// <summary>
    /// Returns the first claim that verifies across the candidates. If every candidate fails, it
    /// rethrows the last error. With no candidates, it throws a not-this-machine error.
    /// </summary>
    private JetonClaim DoğrulaMakineAdaylarıyla(string jeton, string anahtar, DateTimeOffset şuAn)
    {
        JetonGeçersizException? sonHata = null;
        foreach (var makine in MakineAdayları())
        {
            try
            {
                return _doğrulayıcı.Doğrula(jeton, anahtar, makine, şuAn);
            }
            catch (JetonGeçersizException ex)
            {
                sonHata = ex;
            }
        }

        throw sonHata ?? new JetonGeçersizException("Jeton bu makineye ait değil.");
    }

    /// <summary>
    /// Candidates are tried in this order: the ID stored from the last successful verification, the
    /// current ID, then the legacy ID. Blank ones are skipped.
    /// </summary>
    private IEnumerable<string> MakineAdayları()
    {
        foreach (var makine in new[] { _depo.Oku(MakineIdAd), _makineKimliği(), _eskiMakineKimliği() })
        {
            if (!string.IsNullOrWhiteSpace(makine))
            {
                yield return makine;
            }
        }
    }

    private string AktifMakineKimliği()
    {
        if (!string.IsNullOrWhiteSpace(_depo.Oku(MakineIdAd)))
        {
            return _depo.Oku(MakineIdAd);
        }

        return _makineKimliği();
    }

    /// <summary>
    /// For example, with a stored server time of 12:00, a device time of 11:50 locks (11:55 is
    /// before 12:00) and 11:57 passes. Entries that don't parse are ignored.
    /// </summary>
    private bool SaatGeriAlınmışMı(DateTimeOffset şuAn)
    {
        return (DateTimeOffset.TryParse(_depo.Oku(SunucuZamanAd), out var sunucuZamanı)
                && şuAn + GeriSarmaToleransı < sunucuZamanı)
            || (DateTimeOffset.TryParse(_depo.Oku(SonYerelKontrolAd), out var sonKontrol)
                && şuAn + GeriSarmaToleransı < sonKontrol);
    }

    /// <summary>
    /// Only ever moves the last check time forward, and stores it in round-trip format so later
    /// parsing is exact.
    /// </summary>
    private void YerelKontrolYaz(DateTimeOffset şuAn)
    {
        if (!DateTimeOffset.TryParse(_depo.Oku(SonYerelKontrolAd), out var sonKontrol) || şuAn > sonKontrol)
        {
            _depo.Yaz(SonYerelKontrolAd, şuAn.ToString("O"));
        }
    }

    /// <summary>
    /// A stored code outside the permanent set is ignored, so temporary errors never lock offline
    /// status.
    /// </summary>
    private LisansBilgi? KalıcıRetOku()
    {
        var kod = _depo.Oku(SonRetKoduAd);
        if (!KalıcıRetMi(kod))
        {
            return null;
        }

        var demo = string.Equals(_depo.Oku(PlanAd), DemoPlan, StringComparison.OrdinalIgnoreCase);
        var mesaj = _depo.Oku(SonRetMesajAd) ?? "Lisans sunucu tarafından geçersiz sayıldı.";
        return new LisansBilgi(LisansDurum.Kilitli, mesaj, null, null, null, null, kod, demo, null);
    }

    private static bool KalıcıRetMi(string? kod)
        => !string.IsNullOrWhiteSpace(kod) && KalıcıRetKodları.Contains(kod);

    private void KalıcıRetYaz(string kod, string mesaj)
    {
        _depo.Yaz(SonRetKoduAd, kod);
        _depo.Yaz(SonRetMesajAd, mesaj);
        _depo.Yaz(SonRetZamanAd, _saat.GetUtcNow().ToString("O"));
    }

    /// <summary>
    /// Deletes only the rejection entries. The key, token and machine data stay.
    /// </summary>
    private void KalıcıRetTemizle()
    {
        _depo.Sil(SonRetKoduAd);
        _depo.Sil(SonRetMesajAd);
        _depo.Sil(SonRetZamanAd);
    }

    /// <summary>
    /// Removes everything except the update info, which puts the device back to
    /// activation-required.
    /// </summary>
    private void YerelLisansıTemizle()
    {
        _depo.Sil(JetonAd);
        _depo.Sil(RelayJetonAd);
        _depo.Sil(AnahtarAd);
        _depo.Sil(SunucuZamanAd);
        _depo.Sil(SonYerelKontrolAd);
        _depo.Sil(SonRetKoduAd);
        _depo.Sil(SonRetMesajAd);
        _depo.Sil(SonRetZamanAd);
        _depo.Sil(MakineIdAd);
        _depo.Sil(PlanAd);
    }
}
