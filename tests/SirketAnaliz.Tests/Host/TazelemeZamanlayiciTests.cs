/*
 * Drives TazelemeZamanlayici's steps directly instead of waiting on a clock. Before calling
 * AçılışKontrolu or Tik, the test sets the snapshot's age through SnapshotOrtami and writes the
 * scheduler's fields _sonA, _sonB, _ardArdaHataA and _kuyrukSonDeneme. The cases cover the
 * start-up age check, the A-then-B-then-full-snapshot order, backoff of A after failures, year
 * rollover, the persisted year queue and re-taking corrupt snapshots. KademeBitti waits until the
 * given level is recorded as last and no level is active, so the assertions that follow see a
 * finished run.
 */
using SirketAnaliz.Adapters.Snapshot;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Host.Uygulama;
using static SirketAnaliz.Tests.Host.SnapshotOrtami;

namespace SirketAnaliz.Tests.Host;

/// <summary>
/// TazelemeZamanlayici'nin adımları (açılış kontrolü, tik) saat beklenmeden, testin kurduğu durumla:
/// snapshot yaşı meta'dan, son kademe anları ve hata sayısı zamanlayıcının alanlarından.
/// </summary>
[Collection("Ortam")]
public sealed class TazelemeZamanlayiciTests : IDisposable
{
    private readonly SnapshotOrtami _o = new();
    public void Dispose() => _o.Dispose();

    private void KademeBitti(string kademe) =>
        Bekle(() => _o.Tazeleme.Durum(Yıl).SonKademe == kademe && _o.Tazeleme.AktifKademe == null);

    [Theory]
    [InlineData(31, true)]
    [InlineData(29, false)]
    public async Task Acilis_kontrolu_snapshot_30_dakikadan_eskiyse_kademe_A_baslatir(int dakika, bool başlar)
    {
        _o.SnapshotAl(Yıl);
        // Ages the snapshot meta by the given number of minutes. 31 is past the 30-minute
        // threshold and 29 is not.
        _o.Yaşlandır(Yıl, TimeSpan.FromMinutes(dakika));
        var z = _o.Zamanlayici();
        await z.AçılışKontrolu(CancellationToken.None);
        // When a level should start, the test waits for A to finish. When none should start there
        // is no state to wait for, so it only pauses briefly before checking that nothing ran.
        if (başlar) KademeBitti("A");
        else await Task.Delay(500);
        // Only a level A run sets a watermark and moves _sonA off DateTime.MinValue.
        Assert.Equal(başlar, _o.Tazeleme.Durum(Yıl).WatermarkUtc != null);
        Assert.Equal(başlar, z._sonA != DateTime.MinValue);
    }

    [Fact]
    public void Tikler_once_A_sonra_B_12_saatten_eski_snapshotta_C_ile_tam_snapshot_alir()
    {
        _o.SnapshotAl(Yıl);
        var z = _o.Zamanlayici();
        // The first tick runs A because _sonA is unset. The second runs B because A is now recent.
        z.Tik();
        KademeBitti("A");
        z.Tik();
        KademeBitti("B");
        z.Tik(); // A ve B vakti gelmedi, snapshot taze: C yok
        Assert.False(_o.Yönetici.Durum(Yıl).Calisiyor);

        // Yalnız tam snapshot'ın göreceği değişiklik: eski tarihli, CHANGEDATE'siz yeni belge.
        _o.Sql.Yaz($"MELSANIA{Yıl}", $"""
            INSERT INTO TBL_FATURA_MAIN VALUES (13,'{Yıl}-04-02 11:00:00',2,12,2,110,10,'{Yıl}-01-01 00:00:00',NULL);
            INSERT INTO TBL_FATURA_DETAY VALUES (15,13,101,1,100,110,10,0,1);
            """);
        // 12.5 hours passes the 12-hour age at which a tick takes a full snapshot. The inserted
        // document 13 has an old CHANGEDATE, so only that full capture picks it up.
        _o.Yaşlandır(Yıl, TimeSpan.FromHours(12.5));
        z.Tik();
        Assert.True(_o.Yönetici.Durum(Yıl).Calisiyor);
        Bekle(() => !_o.Yönetici.Durum(Yıl).Calisiyor);
        Assert.InRange(DateTime.UtcNow - _o.Yönetici.Durum(Yıl).Meta!.AlindiUtc, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        // Filtering on April finds document 13 in the re-taken snapshot.
        Assert.Contains(_o.Al<KanonikVeriSaglayici>().Olustur(out _).Satışlar(new VeriFiltre(new(Yıl, 4, 1), new(Yıl, 4, 30))), s => s.Id == 13);
    }

    [Theory]
    [InlineData(0, 11, true)]
    [InlineData(2, 11, false)]
    [InlineData(2, 21, true)]
    [InlineData(4, 59, false)]
    [InlineData(4, 61, true)]
    public void Kademe_A_ardisik_hatalarda_araligi_ikiye_katlar_en_cok_60_dakika_yoksa_B_doner(int hata, int dakikaÖnce, bool aBaşlar)
    {
        // With zero failures, 11 minutes is enough for A. With two failures, the doubled interval
        // lies between 11 and 21 minutes. With four failures, it hits the 60-minute cap, so 59
        // minutes waits and 61 starts A. When A does not start, the tick runs B instead.
        _o.SnapshotAl(Yıl);
        var z = _o.Zamanlayici();
        z._ardArdaHataA = hata;
        var sonA = z._sonA = DateTime.UtcNow.AddMinutes(-dakikaÖnce);
        z.Tik();
        // A started exactly when _sonA changed from the set value. Otherwise B ran and set _sonB.
        Assert.Equal((aBaşlar, !aBaşlar), (z._sonA != sonA, z._sonB != DateTime.MinValue));
        KademeBitti(aBaşlar ? "A" : "B");
    }

    [Fact]
    public void Kademe_A_hatasi_ardisik_hata_sayar_ve_sonhataya_yazar_basari_sayaci_sifirlar()
    {
        _o.SnapshotAl(Yıl);
        var ayar = _o.Al<AyarDeposu>();
        // A wrong SQL password makes A fail. The consecutive-failure count reaches one, and Durum
        // shows a user-facing message.
        ayar.SqlSifreYaz("yanlis");
        var z = _o.Zamanlayici();
        z.Tik();
        Bekle(() => z._ardArdaHataA == 1);
        Assert.Equal("ERP veritabanı kullanıcı adı/şifresi reddedildi. Bağlantı ayarlarını kontrol edin.", _o.Tazeleme.Durum(Yıl).SonHata);

        // Restoring the password and clearing _sonA lets the next tick run A despite the backoff.
        // Success resets the count and clears SonHata.
        ayar.SqlSifreYaz(SqlDuzenek.Şifre);
        z._sonA = DateTime.MinValue;
        z.Tik();
        KademeBitti("A");
        Bekle(() => z._ardArdaHataA == 0);
        Assert.Null(_o.Tazeleme.Durum(Yıl).SonHata);
    }

    [Fact]
    public void Yil_donumunde_gecen_yilin_son_snapshotini_alir_ve_goruleni_yili_kalici_yazar()
    {
        // The file holds the last year the scheduler saw. Writing the previous year into it
        // simulates a start after the year has changed.
        var yılDosyası = Path.Combine(Directory.CreateDirectory(_o.Yönetici.KokKlasor).FullName, "son-gorulen-yil.txt");
        File.WriteAllText(yılDosyası, (Yıl - 1).ToString());
        // The tick notices the rollover, starts a final snapshot of the previous year, and writes
        // the current year into the file.
        _o.Zamanlayici().Tik();
        Assert.True(_o.Yönetici.Durum(Yıl - 1).Calisiyor);
        Bekle(() => !_o.Yönetici.Durum(Yıl - 1).Calisiyor);
        Assert.Equal(Yıl.ToString(), File.ReadAllText(yılDosyası));
        // The file is opened read-only through SqliteSnapshotDepo to check the captured sales
        // directly.
        using (var depo = SqliteSnapshotDepo.AcSaltOkunur(_o.Yönetici.DosyaYolu(Yıl - 1)))
            Assert.Equal([10L, 11L, 12L], depo.Satislar().Select(s => s.Id));

        _o.Zamanlayici().Tik(); // yeniden başlatma: yıl dosyadan okunur, dönüm tekrarlanmaz
        Assert.False(_o.Yönetici.Durum(Yıl - 1).Calisiyor);
        // Only the previous year exists, because this test never captures the current year.
        Assert.Equal([Yıl - 1], _o.Yönetici.MevcutYıllar());
    }

    [Fact]
    public void Kuyruk_eksik_yillari_yeniden_baslatmada_korur_tik_sirasi_gelince_alir_ve_kapatir()
    {
        _o.SnapshotAl(Yıl);
        var kuyruk = _o.Al<SnapshotKuyruk>();
        // EkleHepsi skips the year that already has a snapshot and the duplicate, then orders the
        // rest newest first. Toplam counts the queued years and Tamamlanan counts the finished
        // ones.
        kuyruk.EkleHepsi([Yıl - 3, Yıl - 1, Yıl, Yıl - 1], _o.Yönetici);
        Assert.Equal([Yıl - 1, Yıl - 3], kuyruk.Durum().Yillar);
        Assert.Equal((2, 0), (kuyruk.Durum().Toplam, kuyruk.Durum().Tamamlanan));
        // Ekle appends to the end and ignores a year that is already queued.
        kuyruk.Ekle(Yıl - 2);
        kuyruk.Ekle(Yıl - 2);
        Assert.Equal([Yıl - 1, Yıl - 3, Yıl - 2], kuyruk.Durum().Yillar);
        Assert.Equal(3, kuyruk.Durum().Toplam);
        kuyruk.Sil(Yıl - 3);
        // A new SnapshotKuyruk over the same app folder reads the same list, so the queue survives
        // a restart.
        var yeniden = new SnapshotKuyruk(_o.Al<UygulamaKlasor>()).Durum();
        Assert.Equal(kuyruk.Durum().Yillar, yeniden.Yillar);
        Assert.Equal([Yıl - 1, Yıl - 2], yeniden.Yillar);

        var z = _o.Zamanlayici();
        z._sonA = z._sonB = DateTime.UtcNow; // A ve B'nin vakti gelmedi, snapshot taze: sıra kuyrukta
        z.Tik();
        // The tick takes the head of the queue, marks it active and starts its capture.
        Assert.Equal(Yıl - 1, kuyruk.Durum().AktifYil);
        Assert.True(_o.Yönetici.Durum(Yıl - 1).Calisiyor);
        Bekle(() => !_o.Yönetici.Durum(Yıl - 1).Calisiyor);
        // Clearing _kuyrukSonDeneme lets the next tick handle the queue at once. That tick removes
        // the finished year, counts it as completed and clears the active year.
        z._kuyrukSonDeneme = DateTime.MinValue;
        z.Tik();
        Assert.Equal([Yıl - 2], kuyruk.Durum().Yillar);
        Assert.Equal((null, 1), (kuyruk.Durum().AktifYil, kuyruk.Durum().Tamamlanan));

        // Bosalt also clears the persisted copy, so a new instance sees an empty queue.
        kuyruk.Bosalt();
        Assert.Empty(new SnapshotKuyruk(_o.Al<UygulamaKlasor>()).Durum().Yillar);
    }

    [Fact]
    public void Bozuk_guncel_yil_snapshoti_surecte_bir_kez_yeniden_alinir_bozuk_gecmis_yil_kuyruga_girer()
    {
        _o.SnapshotAl(Yıl);
        _o.SnapshotAl(Yıl - 1);
        // Writing schema version 3 into both metas makes them read as corrupt, since captures
        // write version 4.
        _o.MetaYaz(Yıl, "sema_surum", "3");
        _o.MetaYaz(Yıl - 1, "sema_surum", "3");
        var z = _o.Zamanlayici();
        z.Tik();
        // For the current year the tick re-takes the snapshot at once, while the corrupt past year
        // is only queued.
        Assert.True(_o.Yönetici.Durum(Yıl).Calisiyor);
        Assert.Equal([Yıl - 1], _o.Al<SnapshotKuyruk>().Durum().Yillar);
        Bekle(() => !_o.Yönetici.Durum(Yıl).Calisiyor);
        Assert.Equal(4, _o.Yönetici.Durum(Yıl).Meta!.SemaSurum);

        // After a second corruption the next tick does not re-take it, so the re-take happens once
        // per process and the snapshot stays corrupt and idle.
        _o.MetaYaz(Yıl, "sema_surum", "3");
        z.Tik();
        Assert.True(_o.Yönetici.Durum(Yıl) is { Bozuk: true, Calisiyor: false });
    }
}
