using System.Collections.Generic;

namespace SirketAnaliz.Core.Raporlama;

/// <summary>
/// Bir raporun dönem modu: tek bir tarih aralığına mı yoksa iki ayrı
/// döneme mi (karşılaştırma) sahip olduğunu belirtir. UI bu değeri
/// okuyarak doğru dönem seçicisini gösterir; el ile <c>baslangic</c>/
/// <c>bitis</c> parametrelerini toplamaz.
/// </summary>
public enum DonemModu
{
    /// <summary>Tek <c>Baslangic</c>/<c>Bitis</c> aralığı (varsayılan).</summary>
    Aralik,

    /// <summary>
    /// İki ayrı dönem: <c>BaslangicA</c>/<c>BitisA</c> (önceki) ve
    /// <c>BaslangicB</c>/<c>BitisB</c> (sonraki). UI çift dönem seçicisi gösterir.
    /// </summary>
    Karsilastirma,
}

/// <summary>Bir raporun kullanıcıdan alacağı parametre tipi.</summary>
public enum ParametreTipi
{
    /// <summary>Serbest metin (örn. cari kodu, vergi no).</summary>
    Metin,

    /// <summary>Tam sayı (örn. en çok satanlar için top N).</summary>
    Sayi,

    /// <summary>Gerçek sayı (eşik değerleri).</summary>
    ReelSayi,

    /// <summary>Tarih (yyyy-MM-dd ISO formatı).</summary>
    Tarih,

    /// <summary>
    /// Dönem (<c>baslangic;bitis</c> formatı). Hızlı ayar butonları
    /// (Bu Ay, Geçen Ay, Bu Yıl, vb.) ile aralık hızlıca doldurulabilir.
    /// </summary>
    DonemAraligi,

    /// <summary>
    /// Evet/Hayır değeri. Value = "true" veya "false".
    /// </summary>
    Bool,

    /// <summary>
    /// Çoklu metin (textarea). Değer satır sonlarıyla ayrılmış değerlerdir.
    /// </summary>
    Liste,
}

/// <summary>
/// Bir raporun parametre tanımı. UI bu listeyi okuyarak input alanları
/// oluşturur; runner <c>IDictionary&lt;string, string?&gt;</c> olarak alır.
/// </summary>
/// <param name="Anahtar">Sorguya verilecek parametre adı (örn. "cari").</param>
/// <param name="Etiket">UI'da gösterilen Türkçe etiket (örn. "Cari Kodu").</param>
/// <param name="Tip">Metin/Sayi/Tarih.</param>
/// <param name="Zorunlu">Boş bırakılamaz mı?</param>
/// <param name="Yardım">Kısa açıklama (placeholder/tooltip).</param>
public sealed record RaporParametre(
    string Anahtar,
    string Etiket,
    ParametreTipi Tip,
    bool Zorunlu = true,
    string? Yardım = null);

/// <summary>
/// Bir raporun UI listesinde görünen meta verisi. <see cref="Tier"/> raporun
/// hangi lisans seviyesine ait olduğunu belirtir.
/// </summary>
/// <param name="Id">Benzersiz anahtar (örn. "faz0.cari_bakiye").</param>
/// <param name="Ad">UI'da görünen Türkçe başlık (örn. "Cari Bakiye Listesi").</param>
/// <param name="Kategori">Sidebar gruplaması (örn. "Cari", "Stok").</param>
/// <param name="Tier">Lisans seviyesi.</param>
/// <param name="Özet">Bir-iki cümlelik açıklama.</param>
/// <param name="Parametreler">Kullanıcı doldurma paneli için input listesi.</param>
/// <param name="DonemModu">Tek aralık mı, iki dönem karşılaştırması mı.</param>
public sealed record RaporMetadata(
    string Id,
    string Ad,
    string Kategori,
    RaporTier Tier,
    string Özet,
    IReadOnlyList<RaporParametre> Parametreler,
    DonemModu DonemModu = DonemModu.Aralik);

/// <summary>
/// Stil/biçimlendirme için kolon yerleşim — UI'nın anlamsal öneri olarak
/// kullandığı enum. Sayısal değer yerine semantic intent.
/// </summary>
public enum KolonYer
{
    /// <summary>Yerleşimi UI seçer (varsayılan).</summary>
    Otomatik = 0,

    /// <summary>Liste merkezi, dar—badge gibi.</summary>
    Merkez,

    /// <summary>Metin sola dayalı, geniş okurluk.</summary>
    Sol,

    /// <summary>Sayı sağa dayalı, tasarımsal para/adet formatı.</summary>
    SagAdet,

    /// <summary>Sayı sağa dayalı, para (TL varsa renk pozitif/negatif).</summary>
    SagPara,

    /// <summary>Tarih/zaman merkezi.</summary>
    Tarih,
}

/// <summary>
/// Stil/biçimlendirme için semantik renk — UI CSS token olarak kullanır.
/// </summary>
public enum KolonRenk
{
    /// <summary>Renk önerisi yok (varsayılan).</summary>
    Yok = 0,

    /// <summary>Yeşil (kâr, artış, onay).</summary>
    Olumlu,

    /// <summary>Kırmızı (zarar, düşüş, kritik).</summary>
    Olumsuz,

    /// <summary>Sarı/amber (dikkat).</summary>
    Uyari,

    /// <summary>Cyan/mavi (mevcut).</summary>
    Bilgi,

    /// <summary>Mor/violet (özel vurgu).</summary>
    Ozel,

    /// <summary>Zemin renk emphasis için.</summary>
    Belirtec,
}

/// <summary>
/// Bir tablonun sütun tanımı — stil/biçimlendirme bilgisi içerir.
/// </summary>
/// <param name="Anahtar">IDataReader sütun adı.</param>
/// <param name="Başlık">UI'da gösterilen sütun başlığı.</param>
/// <param name="Tip">Metin/Sayi/Tarih/Para.</param>
/// <param name="SağaYasla">Para/Sayı için sağa hizalama flag'i.</param>
/// <param name="Yer">UI'nın önerdiği kolon yerleşimi.</param>
/// <param name="Renk">Semantik renk (olumsuz, uyari, bilgi, belirtec).</param>
/// <param name="Birim">Opsiyonel birim etiket (TL, KG, %).</param>
public sealed record RaporKolon(
    string Anahtar,
    string Başlık,
    KolonTipi Tip,
    bool SağaYasla = false,
    KolonYer Yer = KolonYer.Otomatik,
    KolonRenk Renk = KolonRenk.Yok,
    string? Birim = null);
