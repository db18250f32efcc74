/*
 * Runs the paired phone's IK session end to end through RelayOrtami. Each test starts the
 * environment and waits for the shop to register, and three of them pair a phone first. The cases
 * are a good encrypted exchange, a device missing from the allowlist, a tampered ciphertext, and
 * revocation.
 */
using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Host.Eslesme;

namespace SirketAnaliz.Tests.Host;

/// <summary>Eşleşmiş telefonun Noise IK oturumu: şifreli istek, allowlist, bozuk şifre ve cihaz iptali.</summary>
[Collection("Ortam")]
public class SifreliIstekTests
{
    [Fact]
    public async Task Eslesmis_telefon_IK_el_sikismasindan_sonra_sifreli_istegine_sifreli_yanit_alir()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        var (cihazId, ozel, _) = await o.Eslestir();
        var (_, tr) = await o.ElSikis(cihazId, ozel);
        // The phone's transport is disposed even when an assertion fails; tr is non-null here
        // because the device was paired.
        using (tr)
        {
            Assert.Equal("ayakta", (await o.Sifreli(cihazId, tr!, new { komut = "saglik" })).GetProperty("durum").GetString());
            // An unknown command gets an encrypted error reply and leaves the session open.
            Assert.Equal("bilinmeyen-komut", (await o.Sifreli(cihazId, tr!, new { komut = "uçur" })).GetProperty("hata").GetString());
        }
    }

    [Fact]
    public async Task Allowlistte_olmayan_telefon_cihaz_yetkisiz_alir()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        // Device id 1 with a new key that was never paired, so no transport comes back.
        var (cevap, tr) = await o.ElSikis(1, RelayOrtami.X25519Cifti().Ozel);
        Assert.Null(tr);
        Assert.Equal("cihaz-yetkisiz", cevap.GetProperty("hata").GetString());
    }

    [Fact]
    public async Task Cozulemeyen_sifreli_metin_oturumu_dusurur_sonraki_istek_oturum_yok_alir()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        var (cihazId, ozel, _) = await o.Eslestir();
        var (_, tr) = await o.ElSikis(cihazId, ozel);
        using (tr)
        {
            // Flipping the lowest bit of the first byte makes the tag check fail.
            var bozuk = await o.Sifreli(cihazId, tr!, new { komut = "saglik" }, s => s[0] ^= 1);
            Assert.Equal("sifre-cozulemedi", bozuk.GetProperty("hata").GetString());
            // After a decryption failure the shop drops the session, so even a valid message gets
            // oturum-yok.
            Assert.Equal("oturum-yok", (await o.Sifreli(cihazId, tr!, new { komut = "saglik" })).GetProperty("hata").GetString());
        }
    }

    [Fact]
    public async Task Iptal_bildirimi_cihazi_yerelde_iptal_eder_el_sikismasi_reddedilir_ve_CihazCikar_aktariciya_gider()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        var (cihazId, ozel, acik) = await o.Eslestir();
        var allowlist = o.Hizmetler.GetRequiredService<YerelAllowlistDepo>();

        await o.Post("/stub/cihaz-iptal", new { cihaz_id = cihazId });
        // Revocation arrives asynchronously, so the test polls the allowlist entry found by the
        // phone's key fingerprint.
        Assert.True(await RelayOrtami.Bekle(() => allowlist.FpIleBul(RelayOrtami.Fp(acik))!.Durum == "iptal"));
        Assert.Equal("cihaz-yetkisiz", (await o.ElSikis(cihazId, ozel)).Cevap.GetProperty("hata").GetString());

        // After the local revocation, CihazCikar must still succeed, and the relay records exactly
        // one removed device with this id.
        Assert.True(await o.Istemci.CihazCikar(cihazId));
        var cikarilan = Assert.Single((await o.Get("/stub/cihazlar")).GetProperty("cikarilanlar").EnumerateArray());
        Assert.Equal(cihazId, cikarilan.GetProperty("cihaz_id").GetInt64());
    }
}
