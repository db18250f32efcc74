namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Arka plan ısıtıcının anlık durumunu arayüze taşıyan hafif kayıt.
/// </summary>
public sealed record KuyrukDurum(
    List<int> Yillar,
    int Toplam,
    int Tamamlanan,
    int? AktifYil,
    DateTime? BasladiUtc,
    string? SonHata)
{
    public KuyrukDurum() : this([], 0, 0, null, null, null) { }

    /// <summary>Arayüzde gösterilecek tek satır özet. Kuyruk boşsa boş metin.</summary>
    public string Etiket()
    {
        if (Toplam == 0) return "";
        // The active year is shown as the next one, so with 2 of 5 done it reads 3/5.
        if (AktifYil is { } yil)
            return $"Geçmiş veri hazırlanıyor: {yil} " +
                   $"({Tamamlanan + 1}/{Toplam})";
        if (Yillar.Count > 0)
            return $"Kuyrukta {Yillar.Count} yıl bekliyor " +
                   $"({Tamamlanan}/{Toplam} tamam)";
        // Nonzero total with no active or waiting year still shows nothing.
        return "";
    }
}
