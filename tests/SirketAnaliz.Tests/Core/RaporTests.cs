/*
 * Runs reports through the shared RaporDuzenegi fixture and checks their tables, cards and chart
 * data against numbers worked out by hand. Tablo gives the header row first, so [1..] compares
 * only the data rows. Most tests run on 2025 Q1 and repeat the run with a store filter. The last
 * theory uses an empty 2024 period. The Ortam collection keeps these tests from running in
 * parallel with the other tests in that collection.
 */
using SirketAnaliz.Core.Raporlama;
using static SirketAnaliz.Tests.Core.RaporDuzenegi;

namespace SirketAnaliz.Tests.Core;

/// <summary>
/// On bir rapor, başlangıcın RaporRegistry'si ve KanonikVeriSaglayici.Olustur verisiyle; rakamlar
/// SqlDuzenek ve RaporDuzenegi.EkVeri'deki verilerden elle. Dönem çoğunlukla 2025'in ilk çeyreği (Q1).
/// </summary>
[Collection("Ortam")]
public class RaporTests(RaporDuzenegi d) : IClassFixture<RaporDuzenegi>
{
    /// <summary>
    /// Q1 and Sube are parameter pairs that the tests add to with spread syntax.
    /// </summary>
    private static readonly (string, object?)[] Q1 = [("bas", "2025-01-01"), ("bit", "2025-03-31")];
    private static readonly (string, object?) Sube = ("magazalar", new[] { 2 });

    [Fact]
    public void SatisHizi_adedi_gune_boler_stokla_kalma_gununu_verir_magaza_satisi_daraltir()
    {
        // Speed is units over 90 days, for example 22 / 90 ≈ 0.244 per day, and the days left are
        // stock over speed: 5 / 0.244 ≈ 20.5.
        var s = d.Calistir("1", Q1);
        // 90 gün: 101 → 22 adet, stok 5; 102 → 5 adet, stok 40; 103 → 3 adet, stok yok.
        Assert.Equal(["kod | ad | adet | hiz | stok | kalma", "K001 | Dana Kıyma | 22 | 0,244 /gün | 5 | ≈ 20,5 gün",
            "B001 | Çay | 5 | 0,056 /gün | 40 | ≈ 720 gün", "B002 | Şeker | 3 | 0,033 /gün | 0 | ≈ 0 gün"], Tablo(s));
        Assert.Equal(("3", "90"), (Kart(s, "Ürün"), Kart(s, "Gün sayısı")));
        // At Şube, 101 sells 10 units: 10 / 90 ≈ 0.111 per day, so its 5 in stock last 45 days.
        Assert.Equal(["K001 | Dana Kıyma | 10 | 0,111 /gün | 5 | ≈ 45 gün", "B002 | Şeker | 3 | 0,033 /gün | 0 | ≈ 0 gün"],
            Tablo(d.Calistir("1", [.. Q1, Sube]))[1..]);
    }

    [Fact]
    public void ZararinaSatilan_guvenilir_maliyetin_altindaki_satirlari_maliyetsizleri_ayri_sayar()
    {
        var s = d.Calistir("2", Q1);
        // Çay: 5 adet net 200, FIFO maliyet 250. 103 (alışsız) ve 101'in kısmi FIFO satırı maliyetsiz.
        Assert.Equal(["kod | ad | grup | miktar | satis | maliyet | zarar", "B001 | Çay | Bakkal | 5 | 200 | 250 | 50"], Tablo(s));
        // The two costless products are 103 and 101 with its partial FIFO line. Çay is not sold at
        // Şube, so no lines are loss-making there.
        Assert.Equal(("50,00 ₺", "1", "2"), (Kart(s, "Toplam zarar"), Kart(s, "Zararlı kalem"), Kart(s, "Maliyetsiz ürün")));
        Assert.Equal(50m, s.Hero!.Rakam);
        Assert.Equal(["2 ürün alış faturası olmadığı için hesaba katılmadı."], s.Notlar!);
        Assert.Equal("0", Kart(d.Calistir("2", [.. Q1, Sube]), "Zararlı kalem"));
    }

    [Fact]
    public void MarjHedefAlti_maliyete_gore_marji_hedefle_karsilastirir_eksik_kari_verir()
    {
        // 105: 5 kg net 1200, FIFO maliyet 1000 → marj %20, hedef %30 → eksik kâr 100.
        var s = d.Calistir("3", ("bas", "2025-04-01"), ("bit", "2025-04-30"));
        Assert.Equal(["kod | ad | grup | satis | gercek | hedef | kayip",
            "K002 | Kuzu Pirzola | Kasap | 1.200,00 ₺ | %20 | %30 | 100,00 ₺"], Tablo(s));
        Assert.Equal(("100,00 ₺", "1", "3", "0"),
            (Kart(s, "Hedef-altı kayıp"), Kart(s, "Hedef-altı ürün"), Kart(s, "Hedefli ürün"), Kart(s, "Maliyetsiz ürün")));
        // Q1'de hedefli 101'in güvenilir marjı %25,8 (1560 / 1240): hedef (%20) üstü.
        Assert.Equal(("0", "2"), (Kart(d.Calistir("3", Q1), "Hedef-altı ürün"), Kart(d.Calistir("3", Q1), "Maliyetsiz ürün")));
        // Only the header is left, because 105 was sold at Merkez alone.
        Assert.Single(Tablo(d.Calistir("3", ("bas", "2025-04-01"), ("bit", "2025-04-30"), Sube)));
    }

    [Fact]
    public void KarsilastirmaliDonem_iki_donemin_net_cirosunu_ve_gruplarini_karsilastirir()
    {
        (string, object?)[] p = [("bas", "2025-03-01"), ("bit", "2025-03-31"), ("bas2", "2025-02-01"), ("bit2", "2025-02-28")];
        // Change is (d1 − d2) / d2: Kasap (1250 − 1560) / 1560 ≈ −19.9%, Bakkal (−10 − 200) / 200
        // = −105%, total (1240 − 1760) / 1760 ≈ −29.5%.
        var s = d.Calistir("4", p);
        // Mart: 1280 satış − 40 iade; Şubat: 1760. Gruplar: Kasap 1250 / 1560, Bakkal 30 − 40 / 200.
        Assert.Equal(["grup | d1 | d2 | degisim", "Kasap | 1.250,00 ₺ | 1.560,00 ₺ | %-19,9", "Bakkal | -10,00 ₺ | 200,00 ₺ | %-105"], Tablo(s));
        Assert.Equal(("1.240,00 ₺", "1.760,00 ₺", "%-29,5", "1"),
            (Kart(s, "Dönem 1 net ciro"), Kart(s, "Dönem 2 net ciro"), Kart(s, "Değişim"), Kart(s, "Dönem 1 belge")));
        // A falling turnover marks the change card with "hata".
        Assert.Equal("hata", s.Özet.Single(k => k.Etiket == "Değişim").Vurgu);
        // KDV dahil: 1408 − 48 = 1360 ile 1956; Şube'de Şubat satışı yok.
        var kdv = d.Calistir("4", [.. p, ("kdv", "dahil")]);
        Assert.Equal(("1.360,00 ₺", "1.956,00 ₺", "KDV dahil"), (Kart(kdv, "Dönem 1 net ciro"), Kart(kdv, "Dönem 2 net ciro"), Kart(kdv, "Tutar")));
        var sube = d.Calistir("4", [.. p, Sube]);
        // With no February sale at Şube, the change is given as 100%.
        Assert.Equal(("1.280,00 ₺", "0,00 ₺", "%100"), (Kart(sube, "Dönem 1 net ciro"), Kart(sube, "Dönem 2 net ciro"), Kart(sube, "Değişim")));
    }

    [Fact]
    public void IskontoRaporu_iskontolu_urunu_magazasiyla_verir_iskontosuz_magazada_bulgu_karti()
    {
        // The 10 discount on Çay is at Merkez, so Merkez gets a row and no finding card.
        var s = d.Calistir("7", Q1);
        Assert.Equal(["kod | ad | iskonto | adet | magaza", "B001 | Çay | 10,00 ₺ | 5 | Merkez"], Tablo(s));
        Assert.Equal(("10,00 ₺", "1"), (Kart(s, "Toplam satır iskontosu"), Kart(s, "İskontolu ürün")));
        Assert.DoesNotContain(s.Özet, k => k.Etiket == "Bulgu");
        var sube = d.Calistir("7", [.. Q1, Sube]);
        Assert.Single(Tablo(sube));
        // Şube has no discounted line, so its table holds only the header and it gets a warning
        // finding card.
        Assert.Equal("uyari", sube.Özet.Single(k => k.Etiket == "Bulgu").Vurgu);
    }

    [Fact]
    public void KasiyerAnalizi_kasiyer_basina_net_ciro_belge_sepet_ve_iade()
    {
        // The basket is turnover per document, for example 1720 / 1 for Ayşe.
        var s = d.Calistir("9", Q1);
        // Ayşe: satış 1760 − iade 40; mehmet: 1280.
        Assert.Equal(["kasiyer | ciro | belge | sepet | iade | iadebelge", "Ayşe K. | 1.720,00 ₺ | 1 | 1.720,00 ₺ | 40,00 ₺ | 1",
            "mehmet | 1.280,00 ₺ | 1 | 1.280,00 ₺ | 0,00 ₺ | 0"], Tablo(s));
        Assert.Equal(("2", "3.000,00 ₺", "40,00 ₺"), (Kart(s, "Kasiyer sayısı"), Kart(s, "Toplam net ciro"), Kart(s, "Toplam iade")));
        // Including VAT gives 1956 + 1408 − 48 = 3316.
        Assert.Equal("3.316,00 ₺", Kart(d.Calistir("9", [.. Q1, ("kdv", true)]), "Toplam net ciro"));
        Assert.Equal(["mehmet | 1.280,00 ₺ | 1 | 1.280,00 ₺ | 0,00 ₺ | 0"], Tablo(d.Calistir("9", [.. Q1, Sube]))[1..]);
    }

    [Fact]
    public void KasapFire_uretim_hareketlerinden_urun_basina_giren_cikan_ve_fireyi_verir()
    {
        var s = d.Calistir("10", Q1);
        // Üretim (87): Şube'de tartılı 101'e 30, Merkez'de 104'e 12 giriş.
        Assert.Equal(["kod | ad | giren | cikan | fire", "K001 | Dana Kıyma | 30 | 0 | 30", "B003 | Yağ | 12 | 0 | 12"], Tablo(s));
        Assert.Equal(("2 ürün", "2"), (Kart(s, "Fire tespiti"), Kart(s, "Toplam üretim hareketi")));
        Assert.Equal(["K001 | Dana Kıyma | 30 | 0 | 30"], Tablo(d.Calistir("10", [.. Q1, Sube]))[1..]);
    }

    [Fact]
    public void SatinalmaFazlaAlim_satisin_kat_katini_asan_alisi_ve_bagli_parayi_verir()
    {
        // The bound money is the surplus share of the purchase cost: 15 / 20 × 1000 = 750.
        var s = d.Calistir("11", Q1);
        // Çay: 20 alındı (1000), 5 satıldı → 15 fazla, bağlı 15/20 × 1000. 101: 20 alış, 22 satış.
        Assert.Equal(["kod | ad | alis | satis | fazla | bagli", "B001 | Çay | 20 | 5 | 15 | 750,00 ₺"], Tablo(s));
        Assert.Equal(("1 ürün", "750,00 ₺"), (Kart(s, "Fazla alım"), Kart(s, "Toplam bağlı para")));
        // Alışlar Ana Depo'ya (9) girer: mağaza süzgeci alışı da süzer.
        Assert.Single(Tablo(d.Calistir("11", [.. Q1, ("magazalar", new[] { 1 })])));
    }

    [Fact]
    public void MagazaKorlugu_esigi_asan_ve_bir_aktif_magazada_hic_satilmayan_urunleri_verir()
    {
        // Çay yalnız Merkez'de (5), Şeker yalnız Şube'de (3); Dana Kıyma ikisinde de satıldı. Ana Depo mağaza değil.
        var s = d.Calistir("13", [.. Q1, ("esik", "3")]);
        Assert.Equal(["kod | ad | satan | kor | adet | ciro | kormagaza", "B001 | Çay | 1 | 1 | 5 | 200,00 ₺ | Şube",
            "B002 | Şeker | 1 | 1 | 3 | 30,00 ₺ | Merkez"], Tablo(s));
        Assert.Equal(("2 ürün", "2"), (Kart(s, "Körlük tespiti"), Kart(s, "Aktif mağaza")));
        // With the default threshold of 20, neither product qualifies.
        Assert.Equal("0 ürün", Kart(d.Calistir("13", Q1), "Körlük tespiti"));   // varsayılan eşik 20
    }

    [Fact]
    public void ToplamCiro_magaza_basina_net_ciro_kartlar_ve_aylik_trend()
    {
        var s = d.Calistir("14", Q1);
        Assert.Equal(["magaza | satis | iade | net | belge", "Merkez | 1.760,00 ₺ | 40,00 ₺ | 1.720,00 ₺ | 1",
            "Şube | 1.280,00 ₺ | 0,00 ₺ | 1.280,00 ₺ | 1"], Tablo(s));
        Assert.Equal(("3.000,00 ₺", "3.040,00 ₺", "40,00 ₺", "2"),
            (Kart(s, "Net ciro"), Kart(s, "Satış cirosu"), Kart(s, "İade (düşülen)"), Kart(s, "Satış belgesi")));
        // The chart holds one net turnover point per month: 1760 for February and 1280 − 40 for
        // March.
        Assert.Equal([("02.2025", 1760m), ("03.2025", 1240m)], s.Grafik.Veri!.Select(v => ((string)v["ay"]!, (decimal)v["ciro"]!)));
        Assert.Equal("3.316,00 ₺", Kart(d.Calistir("14", [.. Q1, ("kdv", "1")]), "Net ciro"));
        Assert.Equal(["Şube | 1.280,00 ₺ | 0,00 ₺ | 1.280,00 ₺ | 1"], Tablo(d.Calistir("14", [.. Q1, Sube]))[1..]);
        // Özel gün aralığı, ayın tamamı önce okunmuş olsa da yalnız kendi günlerini alır (20 Mart iadesi).
        Assert.Equal("1.240,00 ₺", Kart(d.Calistir("14", ("bas", "2025-03-01"), ("bit", "2025-03-31")), "Net ciro"));
        // 16–31 March holds only the 40 return on 20 March.
        Assert.Equal("-40,00 ₺", Kart(d.Calistir("14", ("donem", "ozel"), ("bas", "2025-03-16"), ("bit", "2025-03-31")), "Net ciro"));
    }

    [Theory]
    [InlineData("son3", 3, "20,00 ₺")]
    [InlineData("son6", 6, "60,00 ₺")]
    public void Donem_on_ayari_bugune_gore_tam_aylari_secer(string donem, int ay, string net)
    {
        // Ay1 (net 20) falls in both presets and Ay4 (net 40) only in son6, so the totals are 20
        // and 60.
        var (bas, bit) = DonemHesap.TamAylar(ay, DateTime.Today);
        var s = d.Calistir("14", ("donem", donem));
        Assert.Equal(net, Kart(s, "Net ciro"));
        Assert.All(s.Grafik.Veri!, v => Assert.InRange(DateTime.ParseExact((string)v["ay"]!, "MM.yyyy", null), bas, bit));
        Assert.Contains(s.Grafik.Veri!, v => (string)v["ay"]! == Ay1.ToString("MM.yyyy"));
    }

    [Fact]
    public void OluStok_elde_stogu_olup_donemde_satilmayan_urunleri_verir()
    {
        var s = d.Calistir("15", Q1);
        // Yağ has 12 in stock and no sale in the period.
        Assert.Equal(["kod | ad | grup | stok | satadet", "B003 | Yağ | — | 12 | 0"], Tablo(s));
        Assert.Equal(("1", "hiç satılmamış"), (Kart(s, "Ölü/yavaş ürün"), Kart(s, "Eşik")));
        // Şube'de Çay satılmadı; stok bakiyesi genel toplamdır.
        Assert.Equal(["B001 | Çay | Bakkal | 40 | 0", "B003 | Yağ | — | 12 | 0"], Tablo(d.Calistir("15", [.. Q1, Sube]))[1..]);
    }

    [Theory]
    [InlineData("1", "Ürün", "0")]
    [InlineData("2", "Zararlı kalem", "0")]
    [InlineData("3", "Hedef-altı ürün", "0")]
    [InlineData("4", "Dönem 1 net ciro", "0,00 ₺")]
    [InlineData("7", "İskontolu ürün", "0")]
    [InlineData("9", "Kasiyer sayısı", "0")]
    [InlineData("10", "Durum", "veri-yok — bu işletmede üretim/dönüşüm (kasap) hareketi yok")]
    [InlineData("11", "Fazla alım", "0 ürün")]
    [InlineData("13", "Körlük tespiti", "0 ürün")]
    [InlineData("14", "Net ciro", "0,00 ₺")]
    public void Verisiz_donemde_rapor_bos_tablo_ve_bunu_soyleyen_kart_verir(string id, string etiket, string deger)
    {
        // There is no data in 2024 Q1, so each report gives an empty table and a card saying so.
        var s = d.Calistir(id, ("bas", "2024-01-01"), ("bit", "2024-03-31"));
        Assert.Empty(s.Satırlar);
        Assert.Equal(deger, Kart(s, etiket));
    }
}
