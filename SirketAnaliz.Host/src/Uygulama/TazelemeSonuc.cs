namespace SirketAnaliz.Host.Uygulama;

public sealed record TazelemeSonuc(
    bool Başarılı,
    string Kademe,
    int SatışSayı,
    int SatırSayı,
    int AlışSayı,
    string Mesaj,
    // Hata sebebi makine kodu; panel/log gerçek sebebi bilsin.
    // Başarı olayında null.
    string? SebepKodu = null)
{
    public static TazelemeSonuc Ok(string kademe, int satışSayı, int satırSayı, int alışSayı, string mesaj)
        => new(true, kademe, satışSayı, satırSayı, alışSayı, mesaj);

    /// <summary>
    /// Failures always get stage "-" and zero counts; only failures carry a reason code.
    /// </summary>
    public static TazelemeSonuc Hata(string sebep, string mesaj)
        => new(false, "-", 0, 0, 0, mesaj, sebep);
}
