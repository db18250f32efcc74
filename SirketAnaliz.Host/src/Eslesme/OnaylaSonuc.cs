namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// Yerel allowlist kaydının sonucu; eklenmediyse sebebi.
/// </summary>
public sealed record OnaylaSonuc(bool Eklendi, string? Sebep);
