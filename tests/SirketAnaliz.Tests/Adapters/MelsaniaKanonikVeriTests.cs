/*
 * Tests the live reads of MelsaniaKanonikVeri on the fixture data: cards, documents, stock,
 * monthly summaries and FIFO costing. The class fixture shares one SqlDuzenek across the tests, so
 * tests that write create their own SqlDuzenek and leave the shared data as seeded. The last test
 * reads each year from its own database in yearly mode.
 */
using SirketAnaliz.Adapters.Melsania;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Tests.Adapters;

public class MelsaniaKanonikVeriTests : IClassFixture<SqlDuzenek>
{
    private static readonly VeriFiltre Yıl2025 = new(new(2025, 1, 1), new(2025, 12, 31));
    private readonly MelsaniaKanonikVeri _veri;

    /// <summary>
    /// The pattern is null! because single-database mode takes no {YIL} pattern.
    /// </summary>
    public MelsaniaKanonikVeriTests(SqlDuzenek sql) => _veri = new MelsaniaKanonikVeri(sql.Bilgi(), "tek_veritabani", null!);

    [Fact]
    public void Canli_veri_kartlari_belgeleri_stoku_ve_ozetleri_verir()
    {
        Assert.Equal([2025], _veri.MevcutYıllar());
        // Ana Depo (9) carries false, so it is kept apart from the two selling stores.
        Assert.Equal([new Magaza(1, "Merkez", true), new Magaza(2, "Şube", true), new Magaza(9, "Ana Depo", false)], _veri.Mağazalar());
        Assert.Equal([new Kasiyer(11, "Ayşe K."), new Kasiyer(12, "mehmet")], _veri.Kasiyerler());
        Assert.Equal(new Urun(101, "K001", "Dana Kıyma", "Kasap", null, null, 20m, true), _veri.Urun(101));
        // KARYUZDE 0 hedef değildir; grupsuz ürünün grubu yoktur.
        Assert.Equal((null, false, null), (_veri.Urun(102).HedefKarYuzde, _veri.Urun(102).Tartılı, _veri.Ürünler().Single(u => u.Id == 104).GrupAd));

        // KdvliTutar holds the net and the VAT-inclusive amounts, for example 1760 and 1956 for
        // sale 10; sale 12 is a return.
        Assert.Equal([(10L, BelgeTipi.Satış, 11, new KdvliTutar(1760, 1956)), (11L, BelgeTipi.Satış, 12, new KdvliTutar(1280, 1408)),
            (12L, BelgeTipi.Satışİadesi, 11, new KdvliTutar(40, 48))],
            _veri.Satışlar(Yıl2025).OrderBy(s => s.Id).Select(s => (s.Id, s.BelgeTipi, s.KasiyerId!.Value, s.ToplamTutar)));
        Assert.Equal([(101, 100m), (101, 120m), (102, 50m)], _veri.AlışKalemleri(Yıl2025).Select(a => (a.UrunId, a.BirimNetHariç)));
        Assert.Equal([(104, BelgeTipi.Üretim, true), (101, BelgeTipi.Alış, true), (101, BelgeTipi.Satış, false)],
            _veri.StokHareketleri(Yıl2025).OrderBy(h => h.Tarih).Select(h => (h.UrunId, h.BelgeTipi, h.Giriş)));
        // An empty id list gives the stock of every product.
        Assert.Equal([(101, 5m), (102, 40m), (104, 12m)], _veri.StokDurumu([]).OrderBy(s => s.UrunId).Select(s => (s.UrunId, s.Miktar)));
        // 110 for product 101 is the mean of its two purchase prices, 100 and 120.
        Assert.Equal(new Dictionary<int, decimal> { [101] = 110m, [102] = 50m }, _veri.UrunMaliyetHaritasi());

        // Merkez in February: 17 units (12 of 101 and 5 of 102), discount 10 and one loss line
        // worth 50. Merkez in March has only the 40 return. Şube in March sells 13 units (10 and
        // 3), with two lines that have no cost.
        Assert.Equal([(1, 2, 17m, 1760m, 0m, 10m, 50m, 1, 0, 1L), (1, 3, 0m, 0m, 40m, 0m, 0m, 0, 0, 0L), (2, 3, 13m, 1280m, 0m, 0m, 0m, 0, 2, 1L)],
            _veri.MagazaAyOzeti(Yıl2025).Select(o => (o.MagazaId, o.Ay, o.SatisAdet, o.Satis.Hariç,
                o.Iade.Hariç, o.IskontoTlHaric, o.ZararTlHaric, o.ZararliSatir, o.MaliyetsizSatir, o.SatisBelgeSayisi)));
        Assert.Equal([(101, 1, 0m, 1000m), (102, 1, 0m, 1000m), (101, 2, 12m, 1200m), (102, 2, 5m, 0m), (101, 3, 10m, 0m), (103, 3, 3m, 0m)],
            _veri.UrunAyOzeti(Yıl2025).Select(o => (o.UrunId, o.Ay, o.SatisAdet, o.AlisNetTlHaric)));
        Assert.Equal([2], _veri.SatışSatırları(Yıl2025 with { MağazaIdleri = [2] }).Select(s => s.MağazaId).Distinct());
    }

    [Fact]
    public void Fifo_alislari_sirayla_tuketir_stoku_asan_kismi_alissiz_maliyetsiz_iade_ondeki_partiden()
    {
        var satırlar = _veri.SatışSatırları(Yıl2025).ToDictionary(s => (s.SatisId, s.UrunId));
        // Sale 10 takes 12 units of 101: 10 × 100 + 2 × 120 = 1240.
        Assert.Equal((MaliyetKaynak.Fifo, 1240m), (satırlar[(10, 101)].MaliyetKaynagi, Math.Round(satırlar[(10, 101)].MaliyetTutar, 2)));
        // Five Çay at a cost of 50 each is 250 against a net of 200, a loss of 50.
        Assert.Equal((MaliyetKaynak.Fifo, 250m, 50m), (satırlar[(10, 102)].MaliyetKaynagi, satırlar[(10, 102)].MaliyetTutar, satırlar[(10, 102)].ZararTutar));
        // Sale 11 needs 10 units of 101, but only 8 at 120 are left: 960 / 10 = 96 per unit, so
        // the cost is partial and not reliable.
        Assert.Equal((MaliyetKaynak.KismiFifo, 96m, false), (satırlar[(11, 101)].MaliyetKaynagi, satırlar[(11, 101)].BirimMaliyet, satırlar[(11, 101)].MaliyetGuvenilir));
        Assert.Equal((MaliyetKaynak.Yok, 0m), (satırlar[(11, 103)].MaliyetKaynagi, satırlar[(11, 103)].BirimMaliyet));
        // The return takes the cost of the front lot, 50.
        Assert.Equal((BelgeTipi.Satışİadesi, MaliyetKaynak.Fifo, 50m), (satırlar[(12, 102)].BelgeTipi, satırlar[(12, 102)].MaliyetKaynagi, satırlar[(12, 102)].BirimMaliyet));

        // Dönem Mart'tan başlasa da kuyruk yıl başından kurulur: Şubat satışı stoğu tüketmiş sayılır.
        var mart = _veri.SatışSatırları(new VeriFiltre(new(2025, 3, 1), new(2025, 3, 31)));
        Assert.DoesNotContain(mart, s => s.SatisId == 10);
        Assert.Equal(MaliyetKaynak.KismiFifo, mart.Single(s => s.SatisId == 11 && s.UrunId == 101).MaliyetKaynagi);
    }

    [Fact]
    public void Dogrulanan_birim_carpani_koli_alisini_adede_cevirir()
    {
        // Each of the 20 products is bought as 1 case of 12 at 120 and sold as 6 units at 10. The
        // expected cost is 6 × 120 / 12 = 60.
        using var sql = new SqlDuzenek();
        // 20 ürün koli (12'li) alınıp adet satılınca yön ampirik olarak doğrulanır.
        var ekle = string.Concat(Enumerable.Range(201, 20).Select(u =>
            $"INSERT INTO TBL_STOK_MAIN VALUES ({u},'K{u}','Koli {u}',2,NULL,'H',6);" +
            $"INSERT INTO TBL_FATURA_MAIN VALUES ({u},'2025-04-01 09:00:00',9,11,1,144,24,'2025-04-01 09:00:00',NULL),({u + 100},'2025-04-02 09:00:00',1,11,2,72,12,'2025-04-02 09:00:00',NULL);" +
            $"INSERT INTO TBL_FATURA_DETAY VALUES ({u},{u},{u},1,120,144,24,0,12),({u + 100},{u + 100},{u},6,10,72,12,0,1);"));
        sql.Yaz("MELSANIA", ekle);
        var koli = new MelsaniaKanonikVeri(sql.Bilgi(), "tek_veritabani", null!).SatışSatırları(Yıl2025).Where(s => s.UrunId > 200).ToList();
        Assert.Equal(20, koli.Count);
        Assert.All(koli, s => Assert.Equal((MaliyetKaynak.Fifo, 60m), (s.MaliyetKaynagi, s.MaliyetTutar)));
    }

    [Fact]
    public void Yillik_modda_yillar_sunucudan_okunur_her_yil_kendi_veritabanindan()
    {
        // The 2026 database loses sale 12, while the 2025 filter still reads all three sales from
        // MELSANIA2025.
        using var sql = SqlDuzenek.Kur("MELSANIA2025", "MELSANIA2026");
        sql.Yaz("MELSANIA2026", "DELETE FROM TBL_FATURA_MAIN WHERE ID = 12;");
        var veri = new MelsaniaKanonikVeri(sql.Bilgi("MELSANIA2026"), "yillik_veritabani", "MELSANIA{YIL}");
        Assert.Equal([2026, 2025], veri.MevcutYıllar());
        Assert.Equal(3, veri.Satışlar(Yıl2025).Count);
        Assert.Equal([10L, 11L], veri.Satışlar(new VeriFiltre(new(2026, 1, 1), new(2026, 12, 31))).Select(s => s.Id).Order());
    }
}
