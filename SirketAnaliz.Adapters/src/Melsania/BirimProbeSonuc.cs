namespace SirketAnaliz.Adapters.Melsania;

/// <summary>Birim çarpanı probunun sonucu.</summary>
///
/// <param name="Durum">Kolon varlığı + dolu/boş oranı özeti.</param>
/// <param name="BirimCarpanKolonVar">SiTokProBirimCarpan kolonu sorguda alındı mı.</param>
/// <param name="SiraTiebreakKolon">
///   TOP(N) kestirimde kararlılık için ORDER BY ikincil tiebreak kolonu
///   (SiTokProKodu varsa o; yoksa SiTokKodu). Boş → tiebreak uygulanmadı
///   (stable sırası korunur, uyarı loglanır).
/// </param>
/// <param name="Detay">Teknik açıklama (log ve falso pozitifleri atlamak için).</param>
/// <param name="CarpanDagilimi">
///   En sık çarpan değerleri (kanıt/log için).
///   <c>(Değer, Adet)</c> sırası — <c>adet</c> (long, MAX-safe) DESC sıralı.
///   En sık çarpan değerlerinin sayım tablosu (hist).
/// </param>
public sealed record BirimProbeSonuc(
    BirimDurum Durum,
    bool BirimCarpanKolonVar,
    string SiraTiebreakKolon,
    string Detay,
    IReadOnlyList<(decimal Değer, long Adet)> CarpanDagilimi
)
{
    /// <summary>
    /// Ürün miktarlarının çarpılacağı katsayıyı döndürür:
    /// <c>Σ SiTokSatirlar.TxMiktar1*BirimCarpan</c>.
    ///
    /// Çarpan: <see cref="BirimDurum.Dogrulandi"/> → <c>birimCarpan</c>; aksi (kolon yok /
    /// kalıntı / dolum ölçümlenmemiş) → 1.0 → çarpımsız eski davranış. <c>birimCarpan</c>
    /// &lt;=0 ise yine 1.0 (sıfırla çarpıp tüm miktarı kaybetmemek için savunma).
    /// </summary>
    public decimal CarpanKatsayisiUygula(decimal birimCarpan)
        => Durum != BirimDurum.Dogrulandi || birimCarpan <= 0 ? 1m : birimCarpan;
}
