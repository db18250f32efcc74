namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// Yerel eşleşme oturumunun ekranda gösterilen hâli; hiç oturum açılmadıysa alanlar boş.
/// Sebep, oturum iptal ya da hata ile bittiyse dolu.
/// </summary>
public sealed record PairOturumOzet(long? OturumId, PairAsama? Asama, string? KodKisa, DateTimeOffset? Bitis,
    string? Sebep);
