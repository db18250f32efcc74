/*
 * Drives phone pairing through the relay stub, with the test playing the phone side of a Noise XX
 * handshake that the phone starts. Each test registers, opens a session with PairBaslat, and
 * checks the outcome of approval, cancellation or a forged third message. The checks look at the
 * local allowlist, the client's Durum and the stub's session state.
 */
using Microsoft.Extensions.DependencyInjection;
using Noise;
using SirketAnaliz.Host.Eslesme;

namespace SirketAnaliz.Tests.Host;

/// <summary>Telefon eşleşmesi (Noise XX, telefon başlatıcı): akış, iptal ve prologue uyuşmazlığı.</summary>
[Collection("Ortam")]
public class EslesmeTests
{
    [Fact]
    public async Task XX_eslesmesi_onaylaninca_telefon_yerel_allowlistte_aktif_durur()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        var (cihazId, _, acik) = await o.Eslestir();
        // The allowlist is keyed by the fingerprint of the phone's public key, and the approved
        // device must be stored as aktif under the returned id.
        var kayit = o.Hizmetler.GetRequiredService<YerelAllowlistDepo>().FpIleBul(RelayOrtami.Fp(acik));
        Assert.Equal(new YetkiliCihaz(cihazId, "aktif"), kayit);
    }

    [Fact]
    public async Task PairIptal_oturumu_iki_tarafta_iptal_eder_ve_onaylanamaz()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        var ozet = (await o.PairBaslat()).Ozet!;
        Assert.True(await o.Istemci.PairIptal(ozet.OturumId));
        Assert.Equal((PairAsama.IptalEdildi, "kullanici"), (o.Durum().Asama, o.Durum().Sebep));
        Assert.True(await RelayOrtami.Bekle(async () =>
            (await o.Get($"/stub/eslesme/{ozet.OturumId}")).GetProperty("durum").GetString() == "iptal"));
        // A cancelled session refuses approval with asama-uyumsuz.
        Assert.Equal("asama-uyumsuz", (await o.Istemci.PairOnayla(ozet.OturumId, "t", "android")).Kod);
    }

    [Fact]
    public async Task Baska_prologue_altinda_yapilmis_m3_dogrulanamaz_ve_oturum_iptal_edilir()
    {
        await using var o = await RelayOrtami.Kur();
        await o.KayitBekle();
        var ozet = (await o.PairBaslat()).Ozet!;
        using var _ = await o.M1M2(ozet, RelayOrtami.X25519Cifti().Ozel);

        // Aynı telefon anahtarıyla, başka prologue'lu bir el sıkışmada üretilmiş m3.
        var xx = Protocol.Parse("Noise_XX_25519_ChaChaPoly_SHA256");
        // Both sides use the prologue baska, so this handshake is valid on its own, but its m3
        // cannot verify in a session whose first two messages ran under another prologue.
        using var tel = xx.Create(true, "baska"u8, RelayOrtami.X25519Cifti().Ozel);
        using var dukkan = xx.Create(false, "baska"u8, RelayOrtami.X25519Cifti().Ozel);
        var b = new byte[1024];
        var o1 = new byte[1024];
        // One buffer carries each message: m1 from phone to shop, m2 back, then m3 from the phone,
        // copied out by its byte count.
        dukkan.ReadMessage(b.AsSpan(0, tel.WriteMessage(default, b).BytesWritten), o1);
        tel.ReadMessage(b.AsSpan(0, dukkan.WriteMessage(default, b).BytesWritten), o1);
        var m3 = b[..tel.WriteMessage(default, b).BytesWritten];

        await o.Post("/stub/eslesme/m3", new { oturum_id = ozet.OturumId, m3_b64 = Convert.ToBase64String(m3) });
        // A failed m3 puts the client in Hata with m3-dogrulanamadi, and the stub's session must
        // also end as iptal.
        Assert.True(await RelayOrtami.Bekle(() => o.Durum().Asama == PairAsama.Hata));
        Assert.Equal("m3-dogrulanamadi", o.Durum().Sebep);
        var aktarici = await o.Get($"/stub/eslesme/{ozet.OturumId}?bekle=iptal");
        Assert.Equal("iptal", aktarici.GetProperty("durum").GetString());
    }
}
