namespace SirketAnaliz.Core.Kanonik;

/// <summary>Değişen kayıtların okunması — yıl bazlı delta sorguları.</summary>
public interface IKanonikDelta
{
    /// <summary>
    /// Returns records of one year changed after the given UTC watermark.
    /// </summary>
    DeltaSonuc DeğişenKayıtlar(int yıl, DateTime watermarkUtc);
    /// <summary>
    /// Fingerprints let callers detect changed sales without reading full records.
    /// </summary>
    IReadOnlyList<SatisParmakIzi> SatışParmakİzleri(DateTime başlangıç, DateTime bitiş);
    DeltaSonuc SatışlarIdIle(int yıl, IReadOnlyCollection<long> satışIdleri);
}
