/*
 * Enumerations labelling a document's type and where a line's cost figure came from.
 */
namespace SirketAnaliz.Core.Kanonik;

/// <summary>Belge türü.</summary>
public enum BelgeTipi
{
    Satış, Satışİadesi, Alış, Üretim, Sayım, Transfer, Diğer
}

/// <summary>Maliyet kaynağı etiketi.</summary>
public enum MaliyetKaynak
{
    Fifo,
    KismiFifo,
    Alis,
    Yok
}
