namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// yetkili_cihazlar'dan bir cihazın id'si ve durumu ('aktif' ya da 'iptal').
/// </summary>
public sealed record YetkiliCihaz(long CihazId, string Durum);
