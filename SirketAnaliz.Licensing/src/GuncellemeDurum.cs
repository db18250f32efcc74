namespace SirketAnaliz.Licensing;

/// <summary>
/// Güncelleme denetimi sonucu: mevcut/son sürüm, kanal, SHA-256, sürüm kilidi ve feed adresi.
/// </summary>
public sealed record GuncellemeDurum(
    string CurrentSurum,
    string? LatestSurum,
    string? MinAllowed,
    string? RecommendedBelow,
    string? Channel,
    bool IndirmeyeHazir,
    SurumDurumu SurumKilidi,
    string? Sha256,
    string FeedBaseUrl);
