// Yer tutucu: üreticinin aktarıcısındaki dükkan hub'ı (/hub/dukkan), AktariciIstemciGuvenli'nin karşı
// tarafı. Alan adları istemcinin JsonElement'ten okuduğu adlarla birebir aynıdır.
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using NSec.Cryptography;
using SirketAnaliz.Licensing;

namespace Aktarici;

/// <summary>Dükkan bağlantısı: Kaydol → PopChallenge → PopImza → KaydolOnay; sonra Cevap,
/// eşleşme (EslesmeBaslat/M2/Iptal/Onayla), CihazCikar ve JetonTazele.</summary>
public sealed class DukkanHub(AktariciDurumu durum, ILogger<DukkanHub> gunluk) : Hub
{
    private const string PopAnahtari = "pop";
    private const string DukkanAnahtari = "dukkan";
    private static readonly TimeSpan PopSuresi = TimeSpan.FromMinutes(1);
    private const int EslesmeSuresiSn = 300;

    private sealed record BekleyenPop(string Jti, byte[] Nonce, PublicKey Acik, JetonClaim Claim,
        string? NoisePubB64, DateTimeOffset Bitis);

    private DukkanKaydi? Dukkan => Context.Items.TryGetValue(DukkanAnahtari, out var d) ? d as DukkanKaydi : null;

    /// <summary>Relay jetonunu doğrular; geçerse makinenin Ed25519 anahtarı için nonce gönderir.</summary>
    public async Task Kaydol(string jeton)
    {
        KaydiSil();
        JetonClaim claim;
        try { claim = durum.Doğrulayıcı.DoğrulaAktarici(jeton, DateTimeOffset.UtcNow); }
        catch (JetonGeçersizException e)
        {
            await KaydolHata("jeton-gecersiz", e.Message);
            return;
        }
        var (pop, noise) = durum.AnahtarlariBul(jeton, claim.MachineId);
        PublicKey? acik = null;
        try { if (pop is not null) acik = PublicKey.Import(SignatureAlgorithm.Ed25519, B64.Coz(pop), KeyBlobFormat.RawPublicKey); }
        catch (Exception) { }
        if (acik is null)
        {
            await KaydolHata("pop-anahtari-yok", "Bu makinenin PoP açık anahtarı bilinmiyor (jetonda pop_pub_key_b64 yok, aktivasyonda da gelmedi).");
            return;
        }
        var nonce = RandomNumberGenerator.GetBytes(32);
        var jti = Guid.NewGuid().ToString("N");
        Context.Items[PopAnahtari] = new BekleyenPop(jti, nonce, acik, claim, noise, DateTimeOffset.UtcNow + PopSuresi);
        await Clients.Caller.SendAsync("PopChallenge", new { nonce = Convert.ToBase64String(nonce), nonce_jti = jti });
    }

    /// <summary>Nonce imzasını doğrular; geçerse bağlantı lisans id'siyle dükkan olarak kaydolur.</summary>
    public async Task PopImza(string nonceJti, string imzaB64)
    {
        var p = Context.Items.TryGetValue(PopAnahtari, out var o) ? o as BekleyenPop : null;
        Context.Items.Remove(PopAnahtari);
        if (p is null || p.Jti != nonceJti || DateTimeOffset.UtcNow > p.Bitis)
        {
            await KaydolHata("pop-nonce-gecersiz", "Bekleyen ya da süresi dolmamış bir PoP nonce'u yok.");
            return;
        }
        byte[] imza;
        try { imza = B64.Coz(imzaB64); } catch (FormatException) { imza = []; }
        if (!SignatureAlgorithm.Ed25519.Verify(p.Acik, p.Nonce, imza))
        {
            await KaydolHata("pop-imza-gecersiz", "PoP imzası doğrulanamadı.");
            return;
        }
        var kayit = new DukkanKaydi(p.Claim.LicenseId, p.Claim.MachineId, p.Claim.Customer,
            p.Claim.MaxMobileDevices, Context.ConnectionId, p.NoisePubB64, DateTimeOffset.UtcNow);
        durum.Dukkanlar[kayit.LisansId] = kayit;
        Context.Items[DukkanAnahtari] = kayit;
        gunluk.LogInformation("Dükkan kaydoldu: lisans {Lisans}, makine {Makine}", kayit.LisansId, kayit.MakineId);
        await Clients.Caller.SendAsync("KaydolOnay", new { ok = true, lisans_id = kayit.LisansId });
    }

    /// <summary>Telefon isteğinin cevabı; yalnız isteğin gönderildiği dükkandan kabul edilir.</summary>
    public Task Cevap(string mesajId, string cevap)
    {
        if (Dukkan is { } d && durum.BekleyenCevaplar.TryGetValue(mesajId, out var b) && b.LisansId == d.LisansId)
            b.Kaynak.TrySetResult(cevap);
        return Task.CompletedTask;
    }

    /// <summary>Yeni eşleşme oturumu açar (dükkan başına bir açık oturum); QR'a girecek değerleri döner.</summary>
    public object EslesmeBaslat()
    {
        if (Dukkan is not { } d) return new { ok = false, kod = "kayitsiz" };
        if (string.IsNullOrEmpty(d.NoisePubB64)) return new { ok = false, kod = "noise-anahtari-yok" };
        foreach (var eski in durum.Oturumlar.Values.Where(x => x.LisansId == d.LisansId && x.Acik))
            eski.Iptal();
        var oturum = new EslesmeOturumu
        {
            OturumId = durum.YeniOturumId(),
            LisansId = d.LisansId,
            KodKisa = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
            KodGizliB64Url = B64.UrlKodla(RandomNumberGenerator.GetBytes(32)),
            PubDukkanB64 = d.NoisePubB64,
            Bitis = DateTimeOffset.UtcNow.AddSeconds(EslesmeSuresiSn),
        };
        durum.Oturumlar[oturum.OturumId] = oturum;
        return new
        {
            ok = true, oturum_id = oturum.OturumId, kod_kisa = oturum.KodKisa,
            kod_gizli_b64 = oturum.KodGizliB64Url, pub_dukkan_b64 = oturum.PubDukkanB64,
            expires_in_sn = EslesmeSuresiSn,
        };
    }

    public Task EslesmeM2(long oturumId, string m2B64)
    {
        if (BuDukkaninOturumu(oturumId) is { Acik: true } o)
        {
            lock (o) { o.M2B64 = m2B64; o.Durum = "m2-alindi"; }
            o.M2.TrySetResult(m2B64);
        }
        return Task.CompletedTask;
    }

    public Task EslesmeIptal(long oturumId)
    {
        BuDukkaninOturumu(oturumId)?.Iptal();
        return Task.CompletedTask;
    }

    /// <summary>Dükkanın onayı: m3'ten sonra cihaz id'sini aktarıcı atar ve döner.</summary>
    public object EslesmeOnayla(long oturumId, string hHex, string pubTelefonB64Url, string takmaAd, string platform)
    {
        if (Dukkan is not { } d) return new { ok = false, kod = "kayitsiz" };
        if (BuDukkaninOturumu(oturumId) is not { } o) return new { ok = false, kod = "oturum-yok" };
        lock (o)
        {
            if (o.SuresiDoldu && o.Acik) { o.Durum = "iptal"; return new { ok = false, kod = "suresi-doldu" }; }
            if (o.Durum != "m3-gonderildi") return new { ok = false, kod = "asama-uyumsuz" };
            if (o.TelefonHHex is not null && !string.Equals(o.TelefonHHex, hHex, StringComparison.OrdinalIgnoreCase))
            {
                o.Durum = "iptal";
                return new { ok = false, kod = "h-uyusmuyor" };
            }
            if (durum.Cihazlar.Values.Count(c => c.LisansId == d.LisansId && c.Durum == "aktif") >= d.MaxMobileDevices)
                return new { ok = false, kod = "cihaz-siniri" };
            var cihaz = new CihazKaydi(durum.YeniCihazId(), d.LisansId, pubTelefonB64Url, takmaAd, platform, DateTimeOffset.UtcNow);
            durum.Cihazlar[cihaz.CihazId] = cihaz;
            (o.HHex, o.PubTelefonB64Url, o.TakmaAd, o.Platform, o.CihazId) = (hHex, pubTelefonB64Url, takmaAd, platform, cihaz.CihazId);
            o.Durum = "dukkan-onayladi";
            return new { ok = true, cihaz_id = cihaz.CihazId };
        }
    }

    /// <summary>Dükkanın bir cihazı aktarıcıdan çıkarması; kaydedilir.</summary>
    public object CihazCikar(long cihazId)
    {
        if (Dukkan is not { } d) return new { ok = false, kod = "kayitsiz" };
        if (durum.Cihazlar.TryGetValue(cihazId, out var c))
        {
            if (c.LisansId != d.LisansId) return new { ok = false, kod = "cihaz-yok" };
            c.Durum = "cikarildi";
        }
        durum.CikarilanCihazlar.Enqueue(new CihazCikarKaydi(cihazId, d.LisansId, DateTimeOffset.UtcNow));
        return new { ok = true };
    }

    /// <summary>Dükkanın bildirdiği yeni relay jetonu: doğrulanıp kaydedilir.</summary>
    public Task JetonTazele(string jeton)
    {
        string? hata = null;
        try { durum.Doğrulayıcı.DoğrulaAktarici(jeton, DateTimeOffset.UtcNow); }
        catch (JetonGeçersizException e) { hata = e.Message; }
        durum.TazelenenJetonlar.Enqueue(new JetonKaydi(Dukkan?.LisansId, jeton, hata is null, hata, DateTimeOffset.UtcNow));
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        KaydiSil();
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>Bu bağlantının dükkan kaydını siler (aynı lisansla sonradan kaydolmuş bağlantıya dokunmaz).</summary>
    private void KaydiSil()
    {
        if (Dukkan is { } d) durum.Dukkanlar.TryRemove(KeyValuePair.Create(d.LisansId, d));
        Context.Items.Remove(DukkanAnahtari);
    }

    private EslesmeOturumu? BuDukkaninOturumu(long oturumId) =>
        Dukkan is { } d && durum.Oturumlar.TryGetValue(oturumId, out var o) && o.LisansId == d.LisansId ? o : null;

    private Task KaydolHata(string sebep, string mesaj)
    {
        gunluk.LogWarning("Kaydol reddedildi: {Sebep} ({Mesaj})", sebep, mesaj);
        return Clients.Caller.SendAsync("KaydolHata", new { ok = false, sebep, mesaj });
    }
}
