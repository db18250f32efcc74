namespace SirketAnaliz.Core.Raporlama;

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
/// <param name="Id">Benzersiz anahtar (örn. "cari_bakiye").</param>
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
    KolonTipi Tip = KolonTipi.Metin,
    bool SağaYasla = false,
    KolonYer Yer = KolonYer.Otomatik,
    KolonRenk Renk = KolonRenk.Yok,
    string? Birim = null);
