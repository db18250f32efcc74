using Microsoft.Extensions.Hosting;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Arka plandaki tazeleme zamanlayıcısı — <see cref="TazelemeServisi"/>'i periyodik olarak tetikler.
/// <para>
/// <b>Çekim periyotları</b>:
/// <list type="bullet">
///   <item><b>Kademe A</b>: 10 dk aralıklarla; ardışık hatalarda aralık üstel olarak uzar (en çok 60 dk).</item>
///   <item><b>Kademe B</b>: 1 saat aralıklarla.</item>
///   <item><b>Kademe C</b>: Gece 03:00–05:00 arası snapshot 8+ sa eskiyse, gün içinde 12+ sa eskiyse
///         tam snapshot alınır.</item>
/// </list>
/// </para>
/// <para>
/// Açılışta snapshot yaşı 30+ dk ise anında Kademe A tetiklenir.
/// </para>
/// </summary>
public sealed class TazelemeZamanlayici : BackgroundService
{
    private static readonly TimeSpan AçılışBeklet = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan KademeAPeriyot = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan KademeBPeriyot = TimeSpan.FromHours(1);
    private static readonly TimeSpan AçılışYaşEşik = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan KademeCYaşEşik = TimeSpan.FromHours(12);
    private static readonly TimeSpan KademeCGeceSaat = new(3, 0, 0); // 03:00
    private static readonly TimeSpan KuyrukNefes = TimeSpan.FromSeconds(30);

    private readonly TazelemeServisi _tazeleme;
    private readonly SnapshotYonetici _snapshot;
    private readonly KanonikVeriSaglayici _saglayici;
    private readonly SnapshotKuyruk _kuyruk;
    private readonly Gunluk? _gunluk;
    internal int _ardArdaHataA; // exponential backoff
    private int _sonGorulenYil;
    private bool _bozukTarandi;

    /// <summary>Son zamanlanmış tazelemelerin anı (UTC).</summary>
    internal DateTime _sonA = DateTime.MinValue;
    internal DateTime _sonB = DateTime.MinValue;
    internal DateTime _kuyrukSonDeneme = DateTime.MinValue;
    /// <summary>Bu process'te eski-şema/bozuk olduğu zaten denenmiş yıllar — her tikte yeniden
    /// denenmez (sonsuz yeniden-çekim döngüsü önlenir).</summary>
    private readonly HashSet<int> _bozukDenenen = new();

    public TazelemeZamanlayici(
        TazelemeServisi tazeleme, SnapshotYonetici snapshot,
        KanonikVeriSaglayici saglayici, SnapshotKuyruk kuyruk, Gunluk? gunluk = null)
    {
        _tazeleme = tazeleme;
        _snapshot = snapshot;
        _saglayici = saglayici;
        _kuyruk = kuyruk;
        _gunluk = gunluk;
    }

    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        // Açılıştaki 10 sn'lik bekleme, sunucu + tarayıcı penceresi ayağa kalksın diye.
        try
        {
            // Any cancellation during the startup wait or the 60 s loop delay ends up in the
            // TaskCanceledException catch, so shutdown returns quietly instead of faulting the
            // host.
            await Task.Delay(AçılışBeklet, durdur);
            await AçılışKontrolu(durdur);

            // İlk tik açılış kontrolünden hemen sonra çalışır; sonrası 60 sn'de bir.
            while (!durdur.IsCancellationRequested)
            {
                // A failing tick is logged and swallowed, so one bad tick never stops the loop;
                // the next attempt comes after the 60 s delay.
                try { Tik(); }
                catch (Exception ex) { _gunluk?.Hata("tazeleme", "Zamanlayıcı tik hatası", ex); }
                await Task.Delay(TimeSpan.FromSeconds(60), durdur);
            }
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>Uygulama açılırken — snapshot 30+ dk eskiyse Kademe A tetikle.</summary>
    internal async Task AçılışKontrolu(CancellationToken durdur)
    {
        try
        {
            int yıl = DateTime.Today.Year;
            var d = _snapshot.Durum(yıl);
            if (!d.Var || d.Bozuk) return;

            // The service's last refresh time is preferred, falling back to the snapshot's
            // taken-at time; with neither known, no startup refresh is started.
            var sonTazeleme = _tazeleme.Durum(yıl).SonTazelemeUtc ?? d.Meta?.AlindiUtc;
            if (sonTazeleme == null) return;
            if (DateTime.UtcNow - sonTazeleme.Value >= AçılışYaşEşik)
            {
                _gunluk?.Bilgi("tazeleme",
                    $"Açılış: snapshot {(int)(DateTime.UtcNow - sonTazeleme.Value).TotalMinutes} dk eski " +
                    "→ Kademe A başlatılıyor.");
                // Fire-and-forget, so startup is not held up by a refresh; setting _sonA
                // afterwards keeps the first tick from starting tier A again right away.
                _ = Task.Run(() =>
                {
                    if (_saglayici.CanliVeDelta() == null) return;
                    _tazeleme.KademeAYur(yıl);
                    _sonA = DateTime.UtcNow;
                }, durdur);
            }
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _gunluk?.Hata("tazeleme", "Açılış kontrolü hatası", ex);
        }
    }

    private string SonGorulenYilDosyasi => Path.Combine(_snapshot.KokKlasor, "son-gorulen-yil.txt");

    private int SonGorulenYilOku()
    {
        try
        {
            string yol = SonGorulenYilDosyasi;
            // Anything missing, unparsable or not above 2000 reads as 0, meaning "unknown", which
            // makes the year-rollover step skip rather than refetch from a bad year.
            return File.Exists(yol) && int.TryParse(File.ReadAllText(yol).Trim(), out int yil) && yil > 2000 ? yil : 0;
        }
        catch { return 0; }
    }

    private void SonGorulenYilYaz(int yıl)
    {
        try
        {
            SirketAnaliz.Core.Ortak.AtomikDosya.Yaz(SonGorulenYilDosyasi, yıl.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) { _gunluk?.Uyari("tazeleme", $"Son görülen yıl yazılamadı: {ex.Message}"); }
    }

    internal void Tik()
    {
        // Checked before anything else, including the rollover, so nothing is saved or queued
        // while the ERP source is unavailable.
        if (_saglayici.CanliVeDelta() == null) return; // ERP hazır değil — tazeleme anlamsız (kalıcı 0 kayıt önlenir)
        int yıl = DateTime.Today.Year;

        // --- YIL DÖNÜMÜ -----------------------------------------
        // Geçen yıl(lar)ın final snapshot'ı, yaşından bağımsız olarak alınır.
        // Son görülen yıl süreçler ve yeniden başlatmalar arasında kalıcı olsun diye DOSYADA TUTULUR:
        if (_sonGorulenYil == 0) _sonGorulenYil = SonGorulenYilOku();
        // Each year from the last seen one up to, but not including, the current one is taken
        // again, e.g. last seen 2023 and now 2025 takes 2023 and 2024.
        if (_sonGorulenYil > 0 && yıl > _sonGorulenYil)
        {
            var kaynak = _saglayici.CanliVeDelta();
            if (kaynak == null) return; // ERP erişilemez — yıl dönümü tik'i başarısız sayılır, bir sonraki tikte tekrar dene
            for (int geçmiş = _sonGorulenYil; geçmiş < yıl; geçmiş++)
            {
                _gunluk?.Bilgi("tazeleme", $"Yıl dönümü: {geçmiş} için son tam tazeleme (yıl={yıl}).");
                _snapshot.Al(geçmiş, kaynak.Value.Tam);
            }
        }
        // Written only after the rollover loop has run; an early return above leaves the stored
        // year unchanged, so the rollover is retried on the next tick.
        if (_sonGorulenYil != yıl) { _sonGorulenYil = yıl; SonGorulenYilYaz(yıl); }

        // Eski şemalı / bozuk geçmiş yıl snapshot'ları — bir kez tara ve kuyruğa al
        if (!_bozukTarandi)
        {
            // The flag is set before scanning, so the scan runs once per process even if queueing
            // throws part way.
            _bozukTarandi = true;
            foreach (var y in _snapshot.MevcutYıllar())
            {
                if (y == yıl) continue;
                if (_snapshot.Durum(y).Bozuk)
                {
                    _kuyruk.Ekle(y);
                    _gunluk?.Bilgi("tazeleme",
                        $"Eski/bozuk snapshot kuyruğa alındı (yıl={y}) → otomatik yeniden çekilecek.");
                }
            }
        }

        var snap = _snapshot.Durum(yıl);
        if (!snap.Var) return;
        // Eski/bozuk snapshot, kullanıcı tazele'ye basmasa da TAMİR edilir
        if (snap.Bozuk)
        {
            // HashSet.Add returns false for a year already tried, so each broken current-year
            // snapshot gets at most one automatic refetch per process; it is spent even when the
            // ERP is then unreachable.
            if (_bozukDenenen.Add(yıl) && !snap.Calisiyor)
            {
                var kaynak = _saglayici.CanliVeDelta();
                if (kaynak != null) // ERP erişilemez — bir sonraki tikte tekrar dene
                {
                    _gunluk?.Bilgi("tazeleme",
                        $"Snapshot okunamıyor (eski şema/bozuk, yıl={yıl}) → otomatik yeniden çekiliyor.");
                    _snapshot.Al(yıl, kaynak.Value.Tam);
                }
            }
            return;
        }
        // Only one tier may run at a time; while one is active, no other tier and no queue work
        // starts.
        if (_tazeleme.AktifKademe != null) return; // A-D kesinlikle seri

        // Önce zaman/yaş kademeleri — kuyruk o zaman geçmesin diye öncelik düşük
        if (snap.Calisiyor) return; // diğer tazeleme çalışıyor
        var şimdi = DateTime.UtcNow;

        // Kademe A: ardışık hatalarda aralık üstel olarak uzar (en çok 60 dk)
        var kademeAAralık = _ardArdaHataA == 0 ? KademeAPeriyot : TimeSpan.FromMinutes(Math.Min(60, 10 * Math.Pow(2, _ardArdaHataA - 1)));
        if (şimdi - _sonA >= kademeAAralık)
        {
            // Set before the run starts, so later ticks do not start a second tier A while this
            // one is still in progress.
            _sonA = şimdi;
            _ = Task.Run(() =>
            {
                var sonuc = _tazeleme.KademeAYur(yıl);
                if (sonuc.Başarılı) _ardArdaHataA = 0;
                else _ardArdaHataA = Math.Min(_ardArdaHataA + 1, 4);
            });
            return;
        }
        if (şimdi - _sonB >= KademeBPeriyot)
        {
            _sonB = şimdi;
            _ = Task.Run(() => _tazeleme.KademeBYur(yıl));
            return;
        }

        // Kademe C: gün içinde 12+ sa eski veya gece 03:00
        var yaş = snap.Meta != null ? DateTime.UtcNow - snap.Meta.AlindiUtc : TimeSpan.MaxValue;
        // Local time, not UTC: the window is 03:00 up to but not including 05:00 on the machine
        // clock.
        bool geceSaati = DateTime.Now.TimeOfDay >= KademeCGeceSaat &&
                         DateTime.Now.TimeOfDay < KademeCGeceSaat.Add(TimeSpan.FromHours(2));
        bool yaşAşımı = yaş >= KademeCYaşEşik;
        if (yaşAşımı || (geceSaati && yaş >= TimeSpan.FromHours(8)))
        {
            var kaynakC = _saglayici.CanliVeDelta();
            if (kaynakC != null) // ERP erişilemez — Kademe C tik'i başarısız sayılır, bir sonraki tikte tekrar dene
            {
                _gunluk?.Bilgi("tazeleme",
                    $"Kademe C tetiklendi (yıl={yıl}, yaş={yaş.TotalHours:F1}sa, " +
                    $"sebep={(geceSaati ? "gece" : "yaş-aşımı")}).");
                _snapshot.Al(yıl, kaynakC.Value.Tam);
            }
            // Returns even when the ERP was unreachable, so the queue is only worked on ticks
            // where tier C is not due.
            return; // aynı tikte kuyrukla karışmayalım
        }

        // --- GEÇMİŞ YIL KUYRUĞU -----------------------
        // Buraya kadar gelindi = bugünkü yıl zaten taze; geçmiş yıl kuyruğu işlenir.
        if (şimdi - _kuyrukSonDeneme < KuyrukNefes) return;
        Kuyrukİşle();
    }

    private void Kuyrukİşle()
    {
        var öğe = _kuyruk.SonrakiYil();
        if (öğe == null) return;
        int hedef = öğe.Value;

        // Bugünkü yıl Kademe A tarafından yoğun kullanılıyorsa bekle (aynı kaynak/yarışma)
        var bugünküDurum = _snapshot.Durum(DateTime.Today.Year);
        // Queue work waits while the current year's snapshot is being taken, so the two fetches do
        // not compete for the same source.
        if (bugünküDurum.Calisiyor) return;

        var hedefDurum = _snapshot.Durum(hedef);
        // A valid snapshot for the target year already exists, so the entry is closed as
        // successful without fetching again.
        if (hedefDurum.Var && !hedefDurum.Bozuk)
        {
            // Hedef yılın geçerli snapshot'ı zaten var — öğe tamamlandı sayılır.
            _kuyruk.TamamlandiOlarakIsaretle(hedef, true, null);
            return;
        }

        var kaynak = _saglayici.CanliVeDelta();
        if (kaynak == null) return; // ERP erişilemez — bir sonraki tikte tekrar dene

        _kuyrukSonDeneme = DateTime.UtcNow;
        _gunluk?.Bilgi("kuyruk", $"Geçmiş yıl alımı başladı: {hedef}.");

        bool başlatıldı = _snapshot.Al(hedef, kaynak.Value.Tam);
        // A false result leaves the entry in the queue; the next processing round sees it again
        // and closes it when the existing run has finished.
        if (!başlatıldı) return; // zaten çalışıyor; bir sonraki tikte bitmesini bekle

        // Biten snapshot'ı izle ve kuyruğu Tamamlandı/Hata ile kapat
        _ = Task.Run(async () =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The watcher polls every 30 s for at most 6 hours; after that it stops and leaves the
            // entry open.
            while (sw.Elapsed < TimeSpan.FromHours(6)) // makul üst sınır
            {
                await Task.Delay(TimeSpan.FromSeconds(30));
                var dur = _snapshot.Durum(hedef);
                if (!dur.Calisiyor)
                {
                    if (dur.Var && !dur.Bozuk)
                        _kuyruk.TamamlandiOlarakIsaretle(hedef, true, null);
                    else
                        _kuyruk.TamamlandiOlarakIsaretle(hedef, false,
                            dur.Hata ?? "Bilinmeyen hata");
                    return;
                }
            }
            // 6 saat sonra izlemeyi bırak — bir sonraki tik dosya var mı kontrol edip devralır.
            _gunluk?.Uyari("kuyruk",
                $"Geçmiş yıl alım izleyicisi 6 saat sonra bırakıldı (yıl={hedef}); " +
                "sıradaki tik 'dosya var' kontrolüyle devralır.");
        });
    }
}
