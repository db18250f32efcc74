namespace SirketAnaliz.Licensing;

/// <summary>
/// İstemci tarafı lisans durumu modeli.
/// </summary>
public sealed record LisansBilgi(
    LisansDurum Durum,
    string Mesaj,
    string? Müşteri = null,
    string? Plan = null,
    DateOnly? AbonelikGeçerliSon = null,
    DateTimeOffset? JetonBitiş = null,
    string? HataKodu = null,
    bool Deneme = false,
    int? KalanGün = null);

/// <summary>
/// Lisans sunucusu yanıt gövdesi.
/// </summary>
public sealed record ApiYanit(
    bool Ok,
    string? ServerTime,
    string? ExpiresAt,
    string? Status,
    string? SubscriptionValidUntil,
    string? Error,
    string? Message,
    string? TokenDesktop = null,
    string? TokenRelay = null,
    GuncellemeYanit? Update = null);

/// <summary>
/// Güncelleme bilgisi; masaüstü ve mobil bölümlerine ayrılır. Üst yanıt: <see cref="ApiYanit.Update"/>
/// </summary>
public sealed record GuncellemeYanit(
    string? Channel,
    string? CheckedAt,
    GuncellemeYuzeyDesktop? Desktop,
    GuncellemeYuzeyMobil? Mobile);
