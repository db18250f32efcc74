/*
 * Tests incremental reads on the fixture's MELSANIA data. A watermark of DateTime.MinValue returns
 * every record, and a later watermark returns only headers whose change date is newer and that
 * fall in the requested year. The test takes sale fingerprints before and after a batch of writes,
 * so that only the changed and new sales get new hashes. It also reads sales by id.
 */
using SirketAnaliz.Adapters.Melsania;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Tests.Adapters;

public class MelsaniaKanonikDeltaTests
{
    [Fact]
    public void Delta_watermark_ustu_degisen_ve_yeni_belgeleri_parmak_izi_degisen_satisi_verir()
    {
        using var sql = new SqlDuzenek();
        var veri = new MelsaniaKanonikVeri(sql.Bilgi(), "tek_veritabani", null!);
        var delta = new MelsaniaKanonikDelta(sql.Bilgi(), veri, "tek_veritabani", null!);

        // With no watermark the full 2025 data comes back, and the new watermark is the latest
        // change time in the seed, 20 Mar 2025 10:00.
        var tam = delta.DeğişenKayıtlar(2025, DateTime.MinValue);
        Assert.Equal([10L, 11L, 12L], tam.Satışlar!.Select(s => s.Id).Order());
        Assert.Equal(3, tam.AlışKalemleri!.Count);
        Assert.Equal(new DateTime(2025, 3, 20, 10, 0, 0), tam.YeniWatermarkUtc);

        var önce = delta.SatışParmakİzleri(new(2025, 1, 1), new(2025, 12, 31)).ToDictionary(p => p.Id, p => p.Hash);
        // Sale 11 gets new totals and a 1 Apr change date, one detail row is deleted, sale 13 is
        // added in 2025 and sale 14 in 2026.
        sql.Yaz("MELSANIA", """
            UPDATE TBL_FATURA_MAIN SET TOPLAMTUTAR = 1298, KDVTUTARI = 118, CHANGEDATE = '2025-04-01 10:00:00' WHERE ID = 11;
            DELETE FROM TBL_FATURA_DETAY WHERE ID = 12;
            INSERT INTO TBL_FATURA_MAIN VALUES (13,'2025-04-02 11:00:00',2,12,2,110,10,'2025-04-02 11:00:00',NULL);
            INSERT INTO TBL_FATURA_DETAY VALUES (15,13,101,1,100,110,10,0,1);
            INSERT INTO TBL_FATURA_MAIN VALUES (14,'2026-01-01 09:00:00',2,12,2,110,10,'2026-01-01 09:00:00',NULL);
            """);

        // From 31 Mar only 11 and 13 are newer; 14 falls outside 2025 and 10 is untouched. The new
        // watermark is sale 13's time.
        var d = delta.DeğişenKayıtlar(2025, new DateTime(2025, 3, 31));
        Assert.Equal([11L, 13L], d.Satışlar!.Select(s => s.Id).Order());
        // After the detail delete, sale 11 has only its 101 line left.
        Assert.Equal([(11L, 101), (13L, 101)], d.SatışSatırları!.Select(s => (s.SatisId, s.UrunId)).Order());
        Assert.Null(d.AlışKalemleri);
        Assert.Equal(new DateTime(2025, 4, 2, 11, 0, 0), d.YeniWatermarkUtc);

        var sonra = delta.SatışParmakİzleri(new(2025, 1, 1), new(2025, 12, 31)).ToDictionary(p => p.Id, p => p.Hash);
        Assert.Equal(önce[10], sonra[10]);
        Assert.NotEqual(önce[11], sonra[11]);
        Assert.Contains(13L, sonra.Keys);

        // Sale 10 comes back as one header with its two lines, 101 and 102.
        var idIle = delta.SatışlarIdIle(2025, [10]);
        Assert.Equal((1, 2), (idIle.Satışlar!.Count, idIle.SatışSatırları!.Count));
    }
}
