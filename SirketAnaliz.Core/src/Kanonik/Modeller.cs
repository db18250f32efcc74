namespace SirketAnaliz.Core.Kanonik;

/// <summary>Ürün kartı.</summary>
/// <param name="HedefKarYuzde">Ürünün hedef kâr yüzdesi (KARYUZDE); yoksa null.</param>
/// <param name="Tartılı">Tartılı (kg ile satılan) ürün.</param>
public sealed record Urun(
    int Id, string Kod, string Ad, string? GrupAd, string? KategoriAd, string? MarkaAd,
    decimal? HedefKarYuzde, bool Tartılı);

/// <summary>Kasiyer (belgeyi oluşturan kullanıcı).</summary>
public sealed record Kasiyer(int Id, string Ad);

/// <summary>Fiş düzeyi satış belgesi.</summary>
public sealed record Satis(
    long Id, int MağazaId, System.DateTime Tarih, int? KasiyerId,
    BelgeTipi BelgeTipi, KdvliTutar ToplamTutar);

/// <summary>Bir satış (veya iade) satırı, maliyeti ile birlikte.</summary>
/// <param name="BirimMaliyet">Satır biriminde birim maliyet (KDV hariç).</param>
/// <param name="MaliyetKaynagi">Fifo ve Alis güvenilir maliyettir; KismiFifo ve Yok değildir.</param>
public sealed record SatisSatiri(
    long SatisId, int UrunId, int MağazaId, System.DateTime Tarih,
    BelgeTipi BelgeTipi, decimal Miktar, decimal BirimFiyat, KdvliTutar SatırTutar,
    decimal BirimMaliyet, decimal İndirimTutar, MaliyetKaynak MaliyetKaynagi)
{
    /// <summary>Satırın toplam maliyeti (birim maliyet × miktar, KDV hariç).</summary>
    public decimal MaliyetTutar => BirimMaliyet * Miktar;

    public bool MaliyetGuvenilir => MaliyetKaynagi is MaliyetKaynak.Fifo or MaliyetKaynak.Alis;

    /// <summary>Güvenilir maliyetli satışta maliyetin KDV hariç satır tutarını aştığı kısım; yoksa 0.</summary>
    public decimal ZararTutar => BelgeTipi == BelgeTipi.Satış && MaliyetGuvenilir && SatırTutar.Hariç < MaliyetTutar
        ? MaliyetTutar - SatırTutar.Hariç : 0m;

    public bool ZararlıSatış => ZararTutar > 0;
}

/// <summary>Bir stok hareketi satırı (LOGO STI).</summary>
/// <param name="UrunId">ITEMREF.</param>
/// <param name="MağazaId">BRANCH / üretim deposu.</param>
/// <param name="Tarih">DATE_.</param>
/// <param name="BelgeTipi">TABLENAME'den çıkarılmış belge tipi.</param>
/// <param name="Giriş">true = stoğa giriş (depo +); false = stoktan çıkış.</param>
/// <param name="Miktar">Pozitif miktar.</param>
/// <param name="Tutar">Satır toplam tutarı (TL, KDV hariç kabul edilir).</param>
public sealed record StokHareket(
    int UrunId, int MağazaId, System.DateTime Tarih,
    BelgeTipi BelgeTipi, bool Giriş, decimal Miktar, decimal Tutar);

/// <summary>Bir (mağaza, ürün) çiftinin güncel bakiyesi.</summary>
public sealed record StokDurum(int MağazaId, int UrunId, decimal Miktar);

/// <summary>Ürünün bir tarihten itibaren geçerli alış ve satış ortalama fiyatı.</summary>
public sealed record FiyatGecmisi(
    int UrunId, System.DateTime Tarih, decimal? AlışFiyat, decimal? SatışFiyat);

/// <summary>Fiyat motorunun beslendiği, tipten bağımsız ortak alış satırı.</summary>
/// <param name="UrunId">Ürün kimliği.</param>
/// <param name="Tarih">Alımın gerçekleştiği tarih.</param>
/// <param name="Miktar">Alınan miktar (pozitif).</param>
/// <param name="BirimNetHariç">Birim ağırlıklı ortalama net fiyat (KDV hariç ₺).</param>
/// <param name="BelgeId">Geriye dönük takip için kaynak belge kimliği (opsiyonel).</param>
public sealed record AlisKalem(
    int UrunId, System.DateTime Tarih, decimal Miktar, decimal BirimNetHariç, long BelgeId = 0);

/// <summary>Bir mağazanın ürün dağılımından üretilmiş aylık pivot özeti.</summary>
/// <param name="MagazaId">Mağaza filtresi. Mağaza dışı rakamlar bu raporda hiç temsil edilmez.</param>
/// <param name="Yil">Belge tarihinin yılı.</param>
/// <param name="Ay">Belge tarihinin ayı (1-12).</param>
/// <param name="SatisAdet">Faturalı satış miktar toplamı (pozitif).</param>
/// <param name="Satis">Faturalı satış — dahil +KDV + net(dahil) + kdv payı.</param>
/// <param name="IadeAdet">İade miktar toplamı (pozitif).</param>
/// <param name="Iade">İade — aynı yapı.</param>
/// <param name="IskontoTlHaric">KDV hariç net iskonto (ham satır, kasa fişi dahil).</param>
/// <param name="ZararTlHaric">Zararlı satış kaybı (max(0, alış−satış) × sat.miktar, KDV hariç, ham).</param>
/// <param name="ZararliSatir">Maliyeti satışın üzerinde olan satır sayısı.</param>
/// <param name="MaliyetsizSatir">Fiyat motorunda eşleşmeyen satır sayısı.</param>
/// <param name="SatisBelgeSayisi">salesinvoice HEADER'larının faturalı sayımı (asla halka içi tekrar sayımı).</param>
public sealed record MagazaAyOzet(
    int MagazaId, int Yil, int Ay,
    decimal SatisAdet, KdvliTutar Satis,
    decimal IadeAdet, KdvliTutar Iade,
    decimal IskontoTlHaric, decimal ZararTlHaric,
    int ZararliSatir, int MaliyetsizSatir,
    long SatisBelgeSayisi)
{
    /// <summary>kdvDahil=true → dahil, false → hariç, net olarak döner (Satış − İade).</summary>
    public decimal NetCiro(bool kdvDahil)
        => Satis.Seç(kdvDahil) - Iade.Seç(kdvDahil);
}
