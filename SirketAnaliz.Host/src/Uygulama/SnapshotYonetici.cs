using SirketAnaliz.Adapters.Snapshot;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Ortak;
using SirketAnaliz.Core.Snapshot;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Snapshot (.db) yaşam döngüsü: durum / liste / al / sil. Sorgu şovu snapshot'ı okur,
/// canlı sadece bu sınıf tarafından alınır (tek yönlü). Snapshot alımı arka planda
/// (Task.Run) — ilerleme <see cref="Durum"/> üzerinden yoklanır.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>Yıllar ERP+sunucu+DB'ye göre ayrık (<see cref="DosyaYolu"/>) — başka veritabanının
/// snapshot'ı karışmaz; <see cref="EslesmeyenSnapshotlariArsivle"/> bağlantı değişince arşive alır.</item>
/// <item>Snapshot alımı <b>atomik</b>: önce <c>.yazim.tmp</c>'ye yaz, <see cref="AtomikDosya.Taşı"/>
/// ile tek seferde terfi ettir — crash ortasında bozuk snapshot kalmaz, eski snapshot korunur.
/// Yarım kalan <c>.yazim.tmp</c> dosyaları açılışta ve sonraki alımda silinir.</item>
/// <item>Snapshot şema sürümü: şema farklıysa (<see cref="SnapshotDurum.Bozuk"/>)
/// kullanıcı yeniden almaya yönlenir.</item>
/// <item>Disk dolarsa / güncelleme bekliyorsa snapshot alımı güvenle reddedilir.</item>
/// </list>
/// </remarks>
public sealed class SnapshotYonetici
{
    /// <summary>Bu kadar günden eski snapshot'ta "bayat" uyarısı gösterilir.</summary>
    public const int EskimisGünEşik = 30;

    private readonly UygulamaKlasor _klasor;
    private readonly AyarDeposu _ayar;
    private readonly VeriOnbellek _önbellek;
    private readonly Gunluk? _gunluk;
    private readonly IslemDurumu? _islem;

    private readonly object _kilit = new();
    private readonly Dictionary<int, IlerlemeDurumu> _aktif = new();
    /// <summary>Son disk hatası (hatası olan yıl için).</summary>
    private volatile string? _sonDiskEngel;

    public SnapshotYonetici(UygulamaKlasor klasor, AyarDeposu ayar, VeriOnbellek önbellek,
        Gunluk? gunluk = null, IslemDurumu? islem = null)
    {
        _klasor = klasor;
        _ayar = ayar;
        _önbellek = önbellek;
        _gunluk = gunluk;
        _islem = islem;
        OrphanTemizle();
    }

    /// <summary>Snapshot kök klasörü.</summary>
    public string KokKlasor => Path.Combine(_klasor.Kök, "snapshot");
    /// <summary>Bağlantı değişiminde arşivlenen eski-DB snapshot'ları (geri yüklenebilir).</summary>
    public string ArsivKlasor => Path.Combine(KokKlasor, "arsiv");

    /// <summary>Bu ERP+sunucu+DB bağlantısı için snapshot dosyası yolu (dosya adı DB'ye göre ayrık).</summary>
    public string DosyaYolu(int yil)
    {
        var erp = (_ayar.Güncel.Erp ?? "melsania").Trim().ToLowerInvariant();
        var db = DbDosyaKismi(_ayar.Güncel.Sql.Sunucu, _ayar.Güncel.Sql.Veritabani);
        Directory.CreateDirectory(KokKlasor);
        return Path.Combine(KokKlasor, $"{erp}-{db}-{yil}.db");
    }

    /// <summary>Dosya adına güvenli hale getirilmiş "sunucu_db" parçası.</summary>
    private static string DbDosyaKismi(string sunucu, string veritabani)
    {
        var ham = sunucu + "_" + veritabani;
        return new string(ham.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }

    /// <summary>Yıl için snapshot durumunu döner.</summary>
    public SnapshotDurum Durum(int yil)
    {
        var dosya = DosyaYolu(yil);
        var dosyaVar = File.Exists(dosya);
        long? boyut = dosyaVar ? new FileInfo(dosya).Length : null;
        SnapshotMeta? meta = null;
        var şemaUyumsuz = false;
        if (dosyaVar)
        {
            try
            {
                using var depo = SqliteSnapshotDepo.AcSaltOkunur(dosya);
                meta = depo.MetaOku();
                if (meta != null && meta.SemaSurum != SqliteSnapshotDepo.SemaSurum)
                {
                    şemaUyumsuz = true;
                    _gunluk?.Uyari("snapshot", $"Şema sürümü uyumsuz (dosya {meta.SemaSurum}, kod {SqliteSnapshotDepo.SemaSurum}) → tazeleme gerekli: {dosya}");
                }
            }
            catch (Exception ex)
            {
                şemaUyumsuz = true; // bozuk meta → tazeleme teklif et (görünsün, sessiz yutulmasın)
                _gunluk?.Hata("snapshot", "Açılamadı: " + dosya, ex);
            }
        }

        IlerlemeDurumu? ilerleme;
        lock (_kilit)
        {
            _aktif.TryGetValue(yil, out ilerleme);
        }
        var bayat = false;
        int? yas = null;
        if (meta != null)
        {
            yas = (int)(DateTime.UtcNow - meta.AlindiUtc).TotalDays;
            bayat = yas > EskimisGünEşik;
        }
        return new SnapshotDurum(
            Var: dosyaVar,
            Bozuk: şemaUyumsuz,
            BoyutBayt: boyut,
            Meta: meta,
            GünYaşı: yas,
            Eskimiş: bayat,
            Calisiyor: ilerleme != null,
            IlerlemeMesaj: ilerleme?.Mesaj,
            IlerlemeYuzde: ilerleme?.Yüzde,
            Hata: ilerleme?.Hata ?? _sonDiskEngel);
    }

    /// <summary>Mevcut snapshot yılları (azalan). Sadece bu bağlantının dosyaları.</summary>
    public IReadOnlyList<int> MevcutYıllar()
    {
        if (!Directory.Exists(KokKlasor)) return Array.Empty<int>();
        var erp = (_ayar.Güncel.Erp ?? "melsania").Trim().ToLowerInvariant();
        var db = DbDosyaKismi(_ayar.Güncel.Sql.Sunucu, _ayar.Güncel.Sql.Veritabani);
        var önek = erp + "-" + db + "-"; // yalnız BU bağlantı
        var yıllar = new List<int>();
        foreach (var dosya in Directory.EnumerateFiles(KokKlasor, önek + "*.db"))
        {
            var ad = Path.GetFileNameWithoutExtension(dosya); // "{erp}-{db}-{yıl}"
            if (ad.Length > önek.Length && int.TryParse(ad.AsSpan(önek.Length), out var y)) yıllar.Add(y);
        }
        yıllar.Sort((a, b) => b.CompareTo(a));
        return yıllar;
    }

    /// <summary>Bir yıl için canlı kaynaktan snapshot alır. <b>Arka planda çalışır</b>; zaten alım
    /// sürüyorsa false. Yetersiz disk / güncelleme bekliyorsa reddedilir (durum mesajı ile).</summary>
    public bool Al(int yil, IKanonikVeri canli)
    {
        if (_islem?.GuncellemeBekliyor == true)
        {
            _gunluk?.Bilgi("snapshot", $"Güncelleme bekliyor — snapshot alımı ertelendi (yıl={yil}).");
            return false;
        }

        var disk = DiskKontrolu(out var blokla);
        if (blokla)
        {
            _sonDiskEngel = disk;
            _gunluk?.Uyari("snapshot", disk!);
            return false;
        }

        IlerlemeDurumu durum;
        lock (_kilit)
        {
            if (_aktif.ContainsKey(yil)) return false; // bu yıl için zaten alınıyor
            _aktif[yil] = durum = new IlerlemeDurumu();
        }
        _sonDiskEngel = null;
        if (disk != null) { durum.Hata = disk; _gunluk?.Uyari("snapshot", disk); } // uyarı varsa ilerleme satırında da görünsün
        _gunluk?.Bilgi("snapshot", $"Snapshot alımı başladı (yıl={yil}).");

        _ = Task.Run(() =>
        {
            using var _ = _islem?.SnapshotBaslat();
            try
            {
                AlSync(yil, canli, durum);
            }
            catch (Exception ex)
            {
                durum.Hata = DostHata(ex);
                _gunluk?.Hata("snapshot", $"Snapshot alımı başarısız (yıl={yil})", ex);
            }
            finally
            {
                lock (_kilit) _aktif.Remove(yil);
            }
        });
        return true;
    }

    private void AlSync(int yil, IKanonikVeri canli, IlerlemeDurumu durum)
    {
        var nihai = DosyaYolu(yil);           // okuyucular buradaki ESKİ snapshot'ı kullanmaya devam eder
        var yazim = nihai + ".yazim.tmp";     // atomik: önce ayrı dosyaya, sonra rename
        TumDosyalariSil(yazim);

        var t0 = DateTime.UtcNow;
        using (var depo = SqliteSnapshotDepo.Ac(yazim))
        {
            Adım(durum, "", 5);
            depo.MagazalariYaz(canli.Mağazalar());
            Adım(durum, "", 10);
            depo.KasiyerleriYaz(canli.Kasiyerler());
            Adım(durum, "", 20);
            depo.UrunleriYaz(canli.Ürünler());
            Adım(durum, "", 30);
            depo.StokDurumuYaz(canli.StokDurumu(null));

            var filtre = new VeriFiltre(new DateTime(yil, 1, 1), new DateTime(yil, 12, 31), null, false);
            Adım(durum, "", 45);
            depo.AlisKalemleriYaz(canli.AlışKalemleri(filtre));
            Adım(durum, "", 60);
            depo.SatislariYaz(canli.Satışlar(filtre));
            Adım(durum, "", 85);
            depo.SatisSatirlariYaz(canli.SatışSatırları(filtre));
            Adım(durum, "", 95);
            depo.OzetleriHesapla();
            Adım(durum, "", 97);
            depo.MetaYaz(new SnapshotMeta(
                SqliteSnapshotDepo.SemaSurum,
                _ayar.Güncel.Erp ?? "melsania",
                // sunucu+DB: farklı bir DB'ye işaret ederse şova semantik uyarı verebilelim
                _ayar.Güncel.Sql.Sunucu + "/" + _ayar.Güncel.Sql.Veritabani,
                yil,
                DateTime.UtcNow));
        }

        // Atomik terfi: yeni dosya tam bittikten SONRA eskisinin üzerine koy.
        // Eski snapshot bu noktaya kadar bozulmadı; kopma noktasında sonuç ya eski ya yeni — asla yarım.
        AtomikDosya.Taşı(yazim, nihai);
        TumDosyalariSilSadeceYan(yazim); // (zaten taşındı; yazim'ın -wal/-shm'i kalmış olabilir)
        TumDosyalariSilSadeceYan(nihai); // eski snapshot'tan kalan yan dosyalar
        _önbellek.Temizle(); // eski snapshot'a bağlı KPI önbelleği düşsün — bayat KPI gösterilmesin

        Adım(durum, "", 100);
        var süre = DateTime.UtcNow - t0;
        var boyutMb = new FileInfo(nihai).Length / (1024 * 1024);
        _gunluk?.Bilgi("snapshot", $"Snapshot tamam (yıl={yil}, süre={süre.TotalSeconds:F0}sn, boyut={boyutMb}MB).");
    }

    private static void Adım(IlerlemeDurumu d, string mesaj, int yüzde)
    {
        d.Mesaj = mesaj;
        d.Yüzde = yüzde;
    }

    private static readonly TimeSpan ArsivSaklama = TimeSpan.FromDays(90);

    /// <summary>Veritabanı elle tekrar tekrar değiştirilirse diskte birikebilecek arşiv dosyalarını budar.</summary>
    private void ArsiviBudama()
    {
        if (!Directory.Exists(ArsivKlasor)) return;
        var sınır = DateTime.UtcNow - ArsivSaklama;
        foreach (var dosya in Directory.EnumerateFiles(ArsivKlasor, "*.db"))
        {
            try { if (File.GetLastWriteTimeUtc(dosya) < sınır) TumDosyalariSil(Path.Combine(ArsivKlasor, Path.GetFileNameWithoutExtension(dosya)) + ".db"); }
            catch { }
        }
    }

    /// <summary>Açılışta crash artığı .yazim.tmp ve sahipsiz -wal/-shm dosyalarını temizler.</summary>
    private void OrphanTemizle()
    {
        if (!Directory.Exists(KokKlasor)) return;
        var temizlenen = 0;
        foreach (var yazim in Directory.EnumerateFiles(KokKlasor, "*.yazim.tmp"))
        {
            try { TumDosyalariSil(yazim); temizlenen++; } catch { }
        }
        // -wal/-shm ile .db eşleşmiyorsa (önceki tur yarım kalmış) — sahipsizi sil
        foreach (var yanDosya in Directory.EnumerateFiles(KokKlasor, "*-wal")
            .Concat(Directory.EnumerateFiles(KokKlasor, "*-shm")))
        {
            var baz = yanDosya[..^4]; // -wal/-shm kaldır
            if (!File.Exists(baz))
            {
                try { File.Delete(yanDosya); } catch { }
            }
        }
        if (temizlenen > 0) _gunluk?.Bilgi("snapshot", $"{temizlenen} orphan .yazim.tmp temizlendi.");
    }

    /// <summary>Farklı bağlantı/DB'nin snapshot dosyalarını arşive taşı (hard-delete yerine,
    /// geri-alınabilir) ve arşivdeki bu bağlantıya ait snapshot'ları geri yükle — A→B→A dönüşünde önceki geçmiş
    /// kaybolmaz. Arşivlenen dosya sayısını döner.</summary>
    public int EslesmeyenSnapshotlariArsivle()
    {
        if (!Directory.Exists(KokKlasor)) return 0;
        var erp = (_ayar.Güncel.Erp ?? "melsania").Trim().ToLowerInvariant();
        var önek = erp + "-" + DbDosyaKismi(_ayar.Güncel.Sql.Sunucu, _ayar.Güncel.Sql.Veritabani) + "-";
        Directory.CreateDirectory(ArsivKlasor);

        var geriAlinan = 0;
        foreach (var arsiv in Directory.EnumerateFiles(ArsivKlasor, "*.db"))
        {
            var ad = Path.GetFileName(arsiv);
            if (!ad.StartsWith(önek, StringComparison.OrdinalIgnoreCase)) continue;
            var baz = Path.GetFileNameWithoutExtension(arsiv);
            TumDosyalariTasi(Path.Combine(ArsivKlasor, baz) + ".db", Path.Combine(KokKlasor, baz) + ".db");
            geriAlinan++;
        }

        var arşivlenen = 0;
        foreach (var dosya in Directory.EnumerateFiles(KokKlasor, "*.db"))
        {
            var ad = Path.GetFileName(dosya);
            if (ad.StartsWith(önek, StringComparison.OrdinalIgnoreCase)) continue;
            var baz = Path.GetFileNameWithoutExtension(dosya);
            TumDosyalariTasi(Path.Combine(KokKlasor, baz) + ".db", Path.Combine(ArsivKlasor, baz) + ".db");
            arşivlenen++;
        }

        ArsiviBudama();

        if (geriAlinan > 0 || arşivlenen > 0)
            _gunluk?.Bilgi("snapshot", $"Bağlantı değişimi: {arşivlenen} snapshot arşive alındı, {geriAlinan} geri yüklendi (hard-delete yok, geri-alınabilir).");
        return arşivlenen;
    }

    /// <summary>Bir yıl için snapshot + yan dosyalarını siler.</summary>
    public void Sil(int yil)
    {
        var dosya = DosyaYolu(yil);
        TumDosyalariSil(dosya);
        _gunluk?.Bilgi("snapshot", $"Snapshot silindi (yıl={yil}).");
    }

    private static void TumDosyalariSil(string yol)
    {
        foreach (var y in new[] { "", "-wal", "-shm" })
        {
            var p = yol + y;
            if (File.Exists(p)) File.Delete(p);
        }
    }

    private static void TumDosyalariTasi(string kaynakBase, string hedefBase)
    {
        foreach (var y in new[] { "", "-wal", "-shm" })
        {
            var kaynak = kaynakBase + y;
            if (File.Exists(kaynak)) { try { File.Move(kaynak, hedefBase + y, overwrite: true); } catch { } }
        }
    }

    private static void TumDosyalariSilSadeceYan(string yol)
    {
        foreach (var y in new[] { "-wal", "-shm" })
        {
            var p = yol + y;
            if (File.Exists(p)) { try { File.Delete(p); } catch { } }
        }
    }

    /// <summary>Snapshot alımı için disk yeterliliği. Boş &lt; 1.2×tahmini → blokla; &lt; 2.5×tahmini + 200 MB → uyar.
    /// Tahmin: mevcut en büyük snapshot, yoksa varsayılan 300 MB.</summary>
    private string? DiskKontrolu(out bool blokla)
    {
        blokla = false;
        try
        {
            Directory.CreateDirectory(KokKlasor);
            var kok = Path.GetPathRoot(Path.GetFullPath(KokKlasor));
            if (string.IsNullOrEmpty(kok)) return null;
            var sürücü = new DriveInfo(kok);
            var bosBayt = sürücü.AvailableFreeSpace;

            var tahmini = TahminiYilBoyutuBayt();
            var uyarıBayt = (long)(tahmini * 2.5) + 200L * 1024 * 1024; // tmp + final + 200 MB pay
            var blokBayt = (long)(tahmini * 1.2);

            if (bosBayt < blokBayt)
            {
                blokla = true;
                return $"Diskte yer yetersiz ({Mb(bosBayt)} MB boş, ~{Mb(uyarıBayt)} MB gerekli) "
                     + "— snapshot ALINMADI. Lütfen yer açın.";
            }
            if (bosBayt < uyarıBayt)
                return $"Diskte yer azalıyor ({Mb(bosBayt)} MB) — snapshot için ~{Mb(uyarıBayt)} MB önerilir.";
            return null;
        }
        catch { blokla = false; return null; }

        static long Mb(long m) => m / (1024 * 1024);
    }

    /// <summary>Tahmini yıl-db boyutu: mevcut en büyük snapshot (yoksa 300 MB varsayılan).</summary>
    private long TahminiYilBoyutuBayt()
    {
        try
        {
            if (!Directory.Exists(KokKlasor)) return SnapshotKuyruk.TahminiMbYil * 1024L * 1024;
            long en = 0;
            foreach (var f in Directory.EnumerateFiles(KokKlasor, "*.db"))
                en = Math.Max(en, new FileInfo(f).Length);
            return en > 0 ? en : SnapshotKuyruk.TahminiMbYil * 1024L * 1024;
        }
        catch { return SnapshotKuyruk.TahminiMbYil * 1024L * 1024; }
    }

    /// <summary>Dostça hata metni üretir.</summary>
    private static string DostHata(Exception e) => HataCevirici.Metin(e);

    private sealed class IlerlemeDurumu
    {
        public int Yüzde;
        public string? Hata;
        public string Mesaj = "";
    }
}
