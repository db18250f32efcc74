namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// PairOnayla sonucu: başarılıysa aktarıcının atadığı cihaz id, değilse hata kodu.
/// </summary>
public sealed record PairOnaylaYanit(bool Ok, string? Kod, long? CihazId);
