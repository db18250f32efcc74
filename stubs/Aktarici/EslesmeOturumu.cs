// Yer tutucu: üreticinin aktarıcısındaki telefon eşleşme oturumu kaydı (dükkan ↔ telefon, Noise XX).
namespace Aktarici;

/// <summary>Bir eşleşme oturumu. Durum sırası: qr-acik → m1-gonderildi → m2-alindi →
/// m3-gonderildi → dukkan-onayladi → tamamlandi; her aşamadan iptal'e (ya da süre dolunca) düşebilir.</summary>
public sealed class EslesmeOturumu
{
    public required long OturumId { get; init; }
    public required long LisansId { get; init; }
    public required string KodKisa { get; init; }
    public required string KodGizliB64Url { get; init; }
    public required string PubDukkanB64 { get; init; }
    public required DateTimeOffset Bitis { get; init; }

    public string Durum { get; set; } = "qr-acik";
    public string? M1B64 { get; set; }
    public string? M2B64 { get; set; }
    public string? M3B64 { get; set; }
    /// <summary>Telefonun m3 ile bildirdiği handshake hash'i (varsa dükkanınkiyle karşılaştırılır).</summary>
    public string? TelefonHHex { get; set; }
    public string? HHex { get; set; }
    public string? PubTelefonB64Url { get; set; }
    public string? TakmaAd { get; set; }
    public string? Platform { get; set; }
    public long? CihazId { get; set; }

    /// <summary>Dükkanın m2'si; iptalde null ile tamamlanır.</summary>
    public TaskCompletionSource<string?> M2 { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool SuresiDoldu => DateTimeOffset.UtcNow > Bitis;
    public bool Acik => Durum is not ("tamamlandi" or "iptal");

    public void Iptal()
    {
        lock (this) Durum = Acik ? "iptal" : Durum;
        M2.TrySetResult(null);
    }

    public object Ozet()
    {
        lock (this)
            return new
            {
                oturum_id = OturumId, lisans_id = LisansId, durum = Durum, kod_kisa = KodKisa,
                kod_gizli_b64 = KodGizliB64Url, pub_dukkan_b64 = PubDukkanB64,
                expires_at = Bitis, m1_b64 = M1B64, m2_b64 = M2B64, m3_b64 = M3B64,
                h_hex = HHex, pub_telefon_b64 = PubTelefonB64Url, takma_ad = TakmaAd,
                platform = Platform, cihaz_id = CihazId,
            };
    }
}
