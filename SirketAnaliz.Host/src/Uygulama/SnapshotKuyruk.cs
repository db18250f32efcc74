/*
 * Keeps a persistent queue of years awaiting a snapshot build, with totals, the active year, a
 * start time and the last error. It is stored as JSON in the snapshot folder. Every change runs
 * under one lock and rewrites the file. Load and write failures are only logged, so the state can
 * then live in memory only. EkleHepsi or Ekle fill the queue, SonrakiYil hands out a year and
 * marks it active, and TamamlandiOlarakIsaretle removes it. A year still active after a restart is
 * handed out again first.
 */
namespace SirketAnaliz.Host.Uygulama;

using System.Text.Json;
using SirketAnaliz.Core.Ortak;

/// <summary>
/// Snapshot kurulum kuyruğu: yılları kuyruğa alır, sıradaki kurulacak yılı verir;
/// durum dosyaya yazılır (yeniden başlatmayı atlatır).
/// </summary>
public sealed class SnapshotKuyruk
{
    private readonly string _dosya;
    private readonly Gunluk? _gunluk;
    // Yıl başına tahmini snapshot boyutu (MB).
    public const int TahminiMbYil = 300;
    /// <summary>
    /// The same options serve reading and writing, so the camelCase property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSec = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly object _kilit = new();
    /// <summary>
    /// Stays the empty default when no file exists or it cannot be read.
    /// </summary>
    private KuyrukDurum _durum = new();

    public SnapshotKuyruk(UygulamaKlasor klasor, Gunluk? gunluk = null)
    {
        _gunluk = gunluk;
        // Snapshot dosyalarıyla aynı klasörde tutulur.
        string sd = Path.Combine(klasor.Kök, "snapshot");
        Directory.CreateDirectory(sd);
        _dosya = Path.Combine(sd, "kuyruk.json");
        // A missing or unreadable file leaves the empty default in place; the next write
        // overwrites the file.
        Yukle();
    }

    private void Yukle()
    {
        try
        {
            if (!File.Exists(_dosya)) return;
            var ham = File.ReadAllText(_dosya);
            var durum = JsonSerializer.Deserialize<KuyrukDurum>(ham, JsonSec);
            if (durum != null) _durum = durum;
        }
        catch (Exception ex) { _gunluk?.Hata("kuyruk", "Kuyruk yüklenemedi", ex); }
    }

    private void Yaz()
    {
        // On failure the in-memory state is kept and only an error is logged.
        try { AtomikDosya.Yaz(_dosya, JsonSerializer.Serialize(_durum, JsonSec)); }
        catch (Exception ex) { _gunluk?.Hata("kuyruk", "Kuyruk yazılamadı", ex); }
    }

    public KuyrukDurum Durum()
    {
        // The copy gets its own year list, so callers never hold the list the queue keeps.
        lock (_kilit) return _durum with { Yillar = [.. _durum.Yillar] };
    }

    /// <summary>Kuyruğu baştan kur (kurulum sihirbazı / toplu yenileme).</summary>
    public void EkleHepsi(IEnumerable<int> yıllar, SnapshotYonetici yön)
    {
        // Replaces the whole state: totals restart, completed becomes 0, and any active year and
        // last error are dropped.
        lock (_kilit)
        {
            // YALNIZ eksik/BOZUK yıllar kuyruğa alınır.
            var liste = new List<int>();
            // Example: input {2021, 2023, 2021, 2022} is walked as 2023, 2022, 2021, and only
            // years that are missing or broken are kept, newest first.
            foreach (var y in yıllar.Distinct().OrderByDescending(x => x))
            {
                SnapshotDurum d = yön.Durum(y);
                if (!d.Var || d.Bozuk) liste.Add(y);
            }
            // Yıl başına ≈300 MB gerek; toplam sığmıyorsa uyarı logu (kuyruk yine kurulur).
            try
            {
                string? kok = Path.GetPathRoot(Path.GetFullPath(_dosya));
                if (!string.IsNullOrEmpty(kok))
                {
                    var di = new DriveInfo(kok);
                    // The cast to long comes before multiplying, to avoid int overflow. Example: 4
                    // years × 300 MB = 1200 MB; the warning fires when free space is under 1.5
                    // times that, 1800 MB.
                    long gerek = (long)liste.Count * TahminiMbYil * 1024 * 1024;
                    if (di.AvailableFreeSpace < gerek * 3 / 2)
                        _gunluk?.Uyari("kuyruk", $"Disk yer payı kritik: {liste.Count} yıl ~{gerek / 1048576} MB gerekir; boş {di.AvailableFreeSpace / 1048576} MB.");
                }
            }
            catch { /* sürücü bilgisi okunamazsa uyarı atlanır */ }
            // The total equals the queued count, completed is 0, and there is no active year. A
            // start time is set only if something was queued.
            _durum = new KuyrukDurum(liste, liste.Count, 0, null, liste.Count > 0 ? DateTime.UtcNow : null, null);
            Yaz();
        }
        _gunluk?.Bilgi("kuyruk", $"Kuyruk kuruldu: {string.Join(",", _durum.Yillar)}.");
    }

    public void Ekle(int yıl)
    {
        lock (_kilit)
        {
            // A year already queued is ignored. Otherwise it is appended at the end without
            // checking its snapshot status, so it is built after the years already waiting.
            if (_durum.Yillar.Contains(yıl)) return;
            var liste = _durum.Yillar.ToList();
            liste.Add(yıl);
            _durum = _durum with { Yillar = liste, Toplam = _durum.Toplam + 1 };
            // The start time is set only when the queue had none, i.e. on the first addition to an
            // idle queue.
            if (_durum.BasladiUtc is null) _durum = _durum with { BasladiUtc = DateTime.UtcNow };
            Yaz();
        }
        _gunluk?.Bilgi("kuyruk", $"Kuyruğa eklendi: {yıl}.");
    }

    /// <summary>Sıradaki yılı döndürür; yarım kalan aktif yıl önce gelir; kuyruk boşsa null.</summary>
    public int? SonrakiYil()
    {
        lock (_kilit)
        {
            // An existing active year is returned unchanged, so repeated calls yield the same year
            // until it is marked complete.
            if (_durum.AktifYil is int a) return a;        // yarım kalan toparlanır
            if (_durum.Yillar.Count == 0) return null;     // kuyruk boş = idle
            // The head of the list: newest first after EkleHepsi, while years from Ekle come last.
            int y = _durum.Yillar[0];
            _durum = _durum with { AktifYil = y };
            Yaz();
            return y;
        }
    }

    public void TamamlandiOlarakIsaretle(int yıl, bool başarılı, string? hata = null)
    {
        lock (_kilit)
        {
            // Calls for a year that is not the active one are ignored.
            if (_durum.AktifYil != yıl) return;
            // The year leaves the list whether or not it succeeded; on failure only SonHata keeps
            // the message and Tamamlanan is not increased.
            var yeni = _durum.Yillar.Where(y => y != yıl).ToList();
            _durum = _durum with
            {
                Yillar = yeni,
                AktifYil = null,
                Tamamlanan = başarılı ? _durum.Tamamlanan + 1 : _durum.Tamamlanan,
                SonHata = başarılı ? null : hata,
            };
            // Once nothing is left, the start time is cleared, so the next Ekle starts a fresh
            // timing.
            if (yeni.Count == 0) _durum = _durum with { BasladiUtc = null };
            Yaz();
        }
        if (başarılı) _gunluk?.Bilgi("kuyruk", $"{yıl} tamamlandı.");
        else _gunluk?.Uyari("kuyruk", $"{yıl} başarısız: {hata}. Kuyrukta kalmaya devam.");
    }

    /// <summary>
    /// Removes the year from the list and clears it as active if it was. Toplam and Tamamlanan stay
    /// as they were.
    /// </summary>
    public void Sil(int yıl)
    {
        lock (_kilit)
        {
            _durum = _durum with
            {
                Yillar = _durum.Yillar.Where(y => y != yıl).ToList(),
                AktifYil = _durum.AktifYil == yıl ? null : _durum.AktifYil,
            };
            Yaz();
        }
    }

    public void Bosalt()
    {
        // Resets to the default empty state and persists it.
        lock (_kilit) { _durum = new KuyrukDurum(); Yaz(); }
    }
}
