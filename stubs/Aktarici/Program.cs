// Yer tutucu: üreticinin lisans sunucusu ve aktarıcısı (relay); ikisi de burada bulunamaz.
//
// Başlatma (depo kökünden):
//   dotnet run --project stubs/Aktarici -- --urls=http://127.0.0.1:5080 [--acik-anahtar=ANAHTAR.pem]
// Program için: SIRKETANALIZ_API=http://127.0.0.1:5080  AKTARICI_URL=http://127.0.0.1:5080
// --acik-anahtar: relay jetonlarını doğrulayan RSA açık anahtarı; verilmezse programa gömülü anahtar
// (özel yarısı yok: hiçbir jeton geçmez, her Kaydol KaydolHata alır).
//
// Lisans API'si (her zaman ret):
//   POST /api/v1/activate | /api/v1/validate | /api/v1/deactivate
//        → 403 {"ok":false,"error":"stand_in_refuses","message":"Bu lisans sunucusu yer tutucudur; ..."}
//   POST /api/v1/telemetry/update → 200 {"ok":true}; gövde ve Authorization kaydedilir
//   GET  /stub/telemetry → son 100 olay [{zaman, authorization, govde}]
//
// Aktarıcı: SignalR hub /hub/dukkan (JSON). Dükkan çağırır: Kaydol(jeton), PopImza(nonce_jti, imza_b64),
//   Cevap(msg_id, cevap_json), EslesmeBaslat(), EslesmeM2(oturum_id, m2_b64), EslesmeIptal(oturum_id),
//   EslesmeOnayla(oturum_id, h_hex, pub_telefon_b64url, takma_ad, platform), CihazCikar(cihaz_id),
//   JetonTazele(jeton). Dükkana gider: PopChallenge, KaydolOnay, KaydolHata, IstekGeldi, EslesmeM1,
//   EslesmeM3, EslesmeTamamlandi, CihazIptalBildirimi, Kapan.
//   PoP açık anahtarı: relay jetonundaki pop_pub_key_b64 claim'i, yoksa makinenin activate/validate
//   gövdesinde gönderdiği; Noise açık anahtarı (pub_dukkan_b64) aynı yollardan noise_pub_key_b64.
//
// Telefonu oynamak (JSON gövde; lisans_id tek kayıtlı dükkanda verilmeyebilir; bekleyişler ≤ 20 sn):
//   GET  /stub/dukkanlar[?bekle=LISANS_ID]          kayıtlı dükkanlar (bekle: o lisans kaydolana dek)
//   POST /stub/istek {lisans_id?, cihaz_id?, yuk}    IstekGeldi → dükkanın Cevap metni (504 gelmezse)
//   GET  /stub/eslesme, /stub/eslesme/{id}[?bekle=DURUM]   eşleşme oturumları
//   POST /stub/eslesme/m1 {oturum_id|kod_kisa, m1_b64} → EslesmeM1; {ok, oturum_id, m2_b64}
//   POST /stub/eslesme/m3 {oturum_id, m3_b64, h_hex?}  → EslesmeM3
//   POST /stub/eslesme/onayla {oturum_id}            dükkan onayından sonra → EslesmeTamamlandi; {ok, cihaz_id}
//   POST /stub/cihaz-iptal {cihaz_id, lisans_id?, sebep?} → CihazIptalBildirimi
//   GET  /stub/cihazlar                              atanan ve CihazCikar ile çıkarılan cihazlar
//   POST /stub/kapan {sebep, lisans_id?}             → Kapan
//   GET  /stub/jetonlar                              JetonTazele ile gelen jetonlar
namespace Aktarici;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var url = "http://127.0.0.1:5080";
        string? pem = null;
        foreach (var a in args)
        {
            if (a.StartsWith("--urls=", StringComparison.Ordinal)) url = a["--urls=".Length..];
            else if (a.StartsWith("--acik-anahtar=", StringComparison.Ordinal)) pem = File.ReadAllText(a["--acik-anahtar=".Length..]);
            else
            {
                Console.Error.WriteLine($"Bilinmeyen argüman: {a}\nKullanım: --urls=http://127.0.0.1:5080 [--acik-anahtar=ANAHTAR.pem]");
                return 2;
            }
        }
        await Sunucu.Kur(url, pem).RunAsync();
        return 0;
    }
}
