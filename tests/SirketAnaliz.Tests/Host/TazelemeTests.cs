/*
 * Tests the two incremental refresh levels of a year's snapshot against the test SQL database.
 * Level A (KademeAYur) pulls documents whose CHANGEDATE is later than the stored watermark, then
 * records the new watermark and the level in Durum. Level B (KademeBYur) compares recent documents
 * by fingerprint, which catches edits and deletions that leave CHANGEDATE unchanged, and it does
 * not move the watermark. Each test takes a snapshot, edits the ERP tables with SQL, runs a level
 * and reads the result back through the snapshot reader.
 */
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Host.Uygulama;
using static SirketAnaliz.Tests.Host.SnapshotOrtami;

namespace SirketAnaliz.Tests.Host;

/// <summary>Snapshot'ın tazelenmesi: Kademe A (watermark'tan bu yana delta), Kademe B (30 günlük parmak izi).</summary>
[Collection("Ortam")]
public sealed class TazelemeTests : IDisposable
{
    /// <summary>
    /// Per-year database name. YılBoyu spans the whole calendar year, so every test document falls
    /// inside it.
    /// </summary>
    private static readonly string Db = $"MELSANIA{Yıl}";
    private static readonly VeriFiltre YılBoyu = new(new(Yıl, 1, 1), new(Yıl, 12, 31));
    private readonly SnapshotOrtami _o = new();
    public void Dispose() => _o.Dispose();

    /// <summary>
    /// A fresh reader on each call, so assertions see the snapshot as it stands after the refresh.
    /// </summary>
    private IKanonikVeri Snapshot() => _o.Al<KanonikVeriSaglayici>().Olustur(out _);

    [Fact]
    public void Kademe_A_watermarktan_sonra_eklenen_degisen_ve_satiri_silinen_belgeyi_snapshota_getirir()
    {
        var taz = _o.Tazeleme;
        // Without a snapshot, level A refuses with the reason code snapshot_yok.
        Assert.Equal("snapshot_yok", taz.KademeAYur(Yıl).SebepKodu);
        var alındı = _o.SnapshotAl(Yıl).Meta!.AlindiUtc;
        var d0 = taz.Durum(Yıl);
        // Right after capture, the last refresh time equals the capture time, there is no
        // watermark yet, and the age is zero minutes.
        Assert.Equal((alındı, null, 0), (d0.SonTazelemeUtc, d0.WatermarkUtc, d0.DakikaYaşı));

        // The timestamp is written as local-time text, and the watermark is later compared after
        // converting it with ToLocalTime.
        var değişti = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Document 11 gets new totals and a fresh CHANGEDATE and loses detail row 12. New document
        // 13 arrives with one detail row.
        _o.Sql.Yaz(Db, $"""
            UPDATE TBL_FATURA_MAIN SET TOPLAMTUTAR = 1298, KDVTUTARI = 118, CHANGEDATE = '{değişti}' WHERE ID = 11;
            DELETE FROM TBL_FATURA_DETAY WHERE ID = 12;
            INSERT INTO TBL_FATURA_MAIN VALUES (13,'{Yıl}-04-02 11:00:00',2,12,2,110,10,'{değişti}',NULL);
            INSERT INTO TBL_FATURA_DETAY VALUES (15,13,101,1,100,110,10,0,1);
            """);
        var a = taz.KademeAYur(Yıl);
        // A reports two sales (11 and 13), two line rows and no purchases.
        Assert.Equal((true, "A", 2, 2, 0), (a.Başarılı, a.Kademe, a.SatışSayı, a.SatırSayı, a.AlışSayı));

        var d = taz.Durum(Yıl);
        Assert.Equal(("A", null, 0), (d.SonKademe, d.SonHata, d.DakikaYaşı));
        // The watermark becomes the newest CHANGEDATE seen, stored in UTC. Converting it back to
        // local time reproduces the written text.
        Assert.Equal(değişti, d.WatermarkUtc!.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
        Assert.True(d.SonTazelemeUtc > alındı);

        var veri = Snapshot();
        // The net amount is the total minus VAT. For document 11 that is 1298 - 118 = 1180, and
        // for new document 13 it is 110 - 10 = 100.
        Assert.Equal([(10L, 1760m), (11L, 1180m), (12L, 40m), (13L, 100m)], veri.Satışlar(YılBoyu).OrderBy(s => s.Id).Select(s => (s.Id, s.ToplamTutar.Hariç)));
        Assert.Equal([101], veri.SatışSatırları(YılBoyu).Where(s => s.SatisId == 11).Select(s => s.UrunId));
        // Store 2 keeps its month-3 figure and gains month 4 from document 13, which adds 100.
        Assert.Equal([(3, 1250m), (4, 100m)], veri.MagazaAyOzeti(YılBoyu).Where(o => o.MagazaId == 2).Select(o => (o.Ay, o.Satis.Hariç)));
    }

    [Fact]
    public void Kademe_B_deltanin_kacirdigi_degisikligi_ve_silinen_belgeyi_son_30_gunun_parmak_iziyle_bulur()
    {
        // Bugünün iki satışı, ERP'de CHANGEDATE'i hiç değişmeyen (delta görmez).
        var bugün = DateTime.Today.ToString("yyyy-MM-dd");
        // Both sales carry an old year-start CHANGEDATE, so a delta keyed on CHANGEDATE cannot see
        // later edits to them.
        _o.Sql.Yaz(Db, $"""
            INSERT INTO TBL_FATURA_MAIN VALUES (20,'{bugün} 09:00:00',2,12,2,110,10,'{Yıl}-01-01 00:00:00',NULL),
              (21,'{bugün} 10:00:00',1,12,2,220,20,'{Yıl}-01-01 00:00:00',NULL);
            INSERT INTO TBL_FATURA_DETAY VALUES (20,20,101,1,100,110,10,0,1),(21,21,102,2,100,220,20,0,1);
            """);
        _o.SnapshotAl(Yıl);
        var taz = _o.Tazeleme;
        // Document 20 is deleted and document 21 is changed without touching CHANGEDATE, so level
        // A finds nothing.
        _o.Sql.Yaz(Db, """
            DELETE FROM TBL_FATURA_DETAY WHERE BELGEID = 20; DELETE FROM TBL_FATURA_MAIN WHERE ID = 20;
            UPDATE TBL_FATURA_MAIN SET TOPLAMTUTAR = 330, KDVTUTARI = 30 WHERE ID = 21;
            UPDATE TBL_FATURA_DETAY SET MIKTAR = 3, TOPLAMTUTAR = 330, KDVTUTARI = 30 WHERE ID = 21;
            """);
        Assert.Equal(0, taz.KademeAYur(Yıl).SatışSayı);
        // The watermark is kept here to show that level B leaves it unchanged.
        var watermark = taz.Durum(Yıl).WatermarkUtc;

        var b = taz.KademeBYur(Yıl);
        // B reports one updated sale (21) and one deleted sale (20).
        Assert.Equal((true, "B", 1, "Parmak izi süpürmesi: 1 güncellendi, 1 silindi."), (b.Başarılı, b.Kademe, b.SatışSayı, b.Mesaj));
        var d = taz.Durum(Yıl);
        Assert.Equal(("B", watermark), (d.SonKademe, d.WatermarkUtc));
        Assert.InRange(DateTime.UtcNow - d.SonKademeBUtc!.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));

        var veri = Snapshot();
        // The net for document 21 is 330 - 30 = 300, and document 20 is gone from the snapshot.
        Assert.Equal([(21L, 300m)], veri.Satışlar(YılBoyu).Where(s => s.Id >= 20).Select(s => (s.Id, s.ToplamTutar.Hariç)));
        Assert.Equal([3m], veri.SatışSatırları(YılBoyu).Where(s => s.SatisId >= 20).Select(s => s.Miktar));
        // A second B run finds no difference, so the sweep settles after one pass.
        Assert.Equal(0, taz.KademeBYur(Yıl).SatışSayı);
    }
}
