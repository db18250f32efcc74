namespace SirketAnaliz.Adapters.Baglanti;

/// <summary>
/// Veritabanı keşif sonucu.
/// </summary>
public sealed record KesifSonuc(
    bool                      Başarılı,
    IReadOnlyList<VeritabaniAday> Veritabanlari,
    string                    OnerilenVeritabani,
    string                    OnerilenStrateji,
    string                    OnerilenKalip,
    IReadOnlyList<int>        YillikYillar,
    string                    Mesaj);
