namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Uygulamanın yeniden açmayı riskli kılan canlı çalışma bilgisi. Snapshot, ihraç ve mobil
/// aktarıcının kritik anı bu sınıfa bağlanır.
/// </summary>
public sealed class IslemDurumu
{
    /// <summary>
    /// Counters, not flags: two overlapping jobs of one kind count 2, and the flag stays true until
    /// both handles are disposed.
    /// </summary>
    private int _snapshotAktif;
    private int _exportAktif;
    private int _uzunSorguAktif;
    private int _aktariciKritikIstek;
    /// <summary>
    /// Window end on the Environment.TickCount64 clock; e.g. tick 1,000,000 plus five minutes gives
    /// 1,300,000.
    /// </summary>
    private long _guncellemeBekliyorSonTick;

    /// <summary>Şu an snapshot alma işlemi sürüyor mu.</summary>
    public bool SnapshotAktif => System.Threading.Volatile.Read(ref _snapshotAktif) > 0;

    /// <summary>Şu an PDF/Excel ihracı sürüyor mu.</summary>
    public bool ExportAktif => System.Threading.Volatile.Read(ref _exportAktif) > 0;

    /// <summary>Uzun süren bir rapor sorgusu sürüyor mu.</summary>
    public bool UzunSorguAktif => System.Threading.Volatile.Read(ref _uzunSorguAktif) > 0;

    /// <summary>Mobil aktarıcının şu an işlediği kritik bir talebi var mı.</summary>
    public bool AktariciKritikIstek => System.Threading.Volatile.Read(ref _aktariciKritikIstek) > 0;

    /// <summary>Bunlardan HERHANGİ biri doluysa true.</summary>
    public bool AktifIsVar => SnapshotAktif || ExportAktif || UzunSorguAktif || AktariciKritikIstek;

    /// <summary>
    /// Verilen süre boyunca geçerli olan bir "güncelleme bekliyor" penceresi açar.
    /// </summary>
    public void GuncellemeBekliyorIsaretle(TimeSpan süre)
        => Volatile.Write(ref _guncellemeBekliyorSonTick, Environment.TickCount64 + (long)süre.TotalMilliseconds);

    /// <summary>
    /// Writing 0 closes the window because TickCount64 counts up from system start.
    /// </summary>
    public void GuncellemeBekliyorTemizle()
        => Volatile.Write(ref _guncellemeBekliyorSonTick, 0);

    /// <summary>
    /// Marking again replaces the end rather than extending it; a zero or negative duration leaves
    /// nothing pending.
    /// </summary>
    public bool GuncellemeBekliyor
        => Environment.TickCount64 < Volatile.Read(ref _guncellemeBekliyorSonTick);

    /// <summary>Şu an çalışmakta olan işlerin Türkçe adları.</summary>
    public IReadOnlyList<string> AktifIsAdlari()
    {
        // Capacity 4 matches the four job kinds; the list is empty when nothing runs.
        var liste = new List<string>(4);
        if (SnapshotAktif) liste.Add("Snapshot alımı");
        if (ExportAktif) liste.Add("PDF/Excel ihracı");
        if (UzunSorguAktif) liste.Add("Uzun rapor sorgusu");
        if (AktariciKritikIstek) liste.Add("Mobil istek işleniyor");
        return liste;
    }

    public IDisposable SnapshotBaslat()
    {
        System.Threading.Interlocked.Increment(ref _snapshotAktif);
        return new Bitirici(() => System.Threading.Interlocked.Decrement(ref _snapshotAktif));
    }

    public IDisposable ExportBaslat()
    {
        System.Threading.Interlocked.Increment(ref _exportAktif);
        return new Bitirici(() => System.Threading.Interlocked.Decrement(ref _exportAktif));
    }

    public IDisposable UzunSorguBaslat()
    {
        System.Threading.Interlocked.Increment(ref _uzunSorguAktif);
        return new Bitirici(() => System.Threading.Interlocked.Decrement(ref _uzunSorguAktif));
    }

    public IDisposable AktariciKritikIstekBaslat()
    {
        System.Threading.Interlocked.Increment(ref _aktariciKritikIstek);
        return new Bitirici(() => System.Threading.Interlocked.Decrement(ref _aktariciKritikIstek));
    }

    private sealed class Bitirici : IDisposable
    {
        private readonly Action _azalt;
        private int _kapali;

        public Bitirici(Action azalt) => _azalt = azalt;

        public void Dispose()
        {
            // Exchange lets only the first Dispose run the decrement, so a double dispose or two
            // racing threads cannot push a counter below its true count.
            if (System.Threading.Interlocked.Exchange(ref _kapali, 1) != 0) return;
            _azalt();
        }
    }
}
