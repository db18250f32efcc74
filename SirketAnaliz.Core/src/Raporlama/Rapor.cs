/*
 * Declares the report enumerations and the IRapor contract. A report exposes its RaporMetadata and
 * builds a RaporSonuc from an IKanonikVeri source and a string-keyed parameter dictionary whose
 * values are untyped objects.
 */
namespace SirketAnaliz.Core.Raporlama;

using SirketAnaliz.Core.Kanonik;

public enum KolonTipi { Metin, Sayı, Para, Yüzde, Tarih }
public enum İşaret { Nötr, Kazanç, Kayıp }
public enum KolonYer { Otomatik, Başlık, Alt, Sağ, Gizli }
public enum KolonRenk { Yok, Solgun, Kazanç, Kayıp, Uyarı }
public enum DonemModu { Yok, TekTarih, Aralik, CiftAralik }
public enum ParametreTipi { DönemAralığı, Mağaza, KdvAnahtarı, Eşik, İstisnaListesi, İkinciDönem }
public enum RaporTier { Para, Hijyen }
public enum GrafikTipi { Yok, Çubuk, Çizgi, Pasta }
public enum DonemSecim { Son3Ay, Son6Ay, Son12Ay, Ozel }

/// <summary>Rapor tipi.</summary>
public interface IRapor
{
    RaporMetadata Metadata { get; }
    /// <summary>Raporu verilen kanonik veri ve parametrelerle çalıştırır.</summary>
    RaporSonuc Çalıştır(IKanonikVeri veri, IReadOnlyDictionary<string, object> parametreler);
}
