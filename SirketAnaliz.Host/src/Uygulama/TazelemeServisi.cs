using System.Globalization;
using SirketAnaliz.Adapters.Snapshot;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// "Çift Kademeli Tazeleme" sözleşmesi.
///
/// Sabit kademeleri kod seviyesinde somutlaştırır (Kademe B penceresi 30 gün).
///
/// Sınıf serbest-iplik (lock ile sarıyor); `IslemDurumu` null gelirse atlanır.
/// </summary>
public sealed class TazelemeServisi
{
    /// <summary>
    /// Kademe B compares fingerprints over this many days before today, clipped to the target year.
    /// </summary>
    public const int KademeBPencereGün = 30;

    private readonly SnapshotYonetici _snapshot;
    private readonly KanonikVeriSaglayici _saglayici;
    private readonly Gunluk _gunluk;
    private readonly VeriOnbellek _önbellek;
    private readonly IslemDurumu _islem;
    private string? _aktifKademe;
    private readonly object _kilit = new();

    public TazelemeServisi(SnapshotYonetici snapshot, KanonikVeriSaglayici saglayici,
        VeriOnbellek önbellek, Gunluk? gunluk = null, IslemDurumu? islem = null)
    {
        _snapshot = snapshot;
        _saglayici = saglayici;
        _önbellek = önbellek;
        _gunluk = gunluk;
        _islem = islem;
    }

    /// <summary>Aktif bir kademe varsa adı ("A"/"B"); yoksa null.</summary>
    public string? AktifKademe
    {
        get { lock (_kilit) return _aktifKademe; }
    }

    /// <summary>
    /// Kademe A — sıcak delta. Son watermark'tan bu yana değişen kayıtları DB'den çeker,
    /// snapshot'a UPSERT ile uygular. Tamamlanınca watermark güncellenir.
    /// ERP adaptörü delta desteklemiyorsa tam tazeleme başlatılır.
    /// </summary>
    /// <param name="yıl">Hangi yılın snapshot'u hedeflenecek.</param>
    public TazelemeSonuc KademeAYur(int yıl)
    {
        lock (_kilit)
        {
            if (_aktifKademe != null)
                return TazelemeSonuc.Hata("calisiyor",
                    $"Zaten {_aktifKademe} kademesi sürüyor.");
            // The flag is claimed inside the lock before any work starts. A concurrent call for
            // either tier gets "calisiyor" instead of waiting.
            _aktifKademe = "A";
        }
        // The gate is disposed when the method exits, which is after the finally block has cleared
        // _aktifKademe.
        using var islemKapı = _islem?.SnapshotBaslat();
        try
        {
            return KademeAYurIc(yıl);
        }
        catch (Exception e)
        {
            // DosyaYolu can throw here too, so the whole HataYaz call is wrapped. A failure while
            // recording an error must not replace the original result.
            try { HataYaz(_snapshot.DosyaYolu(yıl), e); } catch { /* yine de yut */ }
            _gunluk?.Hata("tazeleme", $"Kademe A beklenmedik hata (yıl={yıl})", e);
            return TazelemeSonuc.Hata("beklenmedik", DostHata(e));
        }
        finally
        {
            // This runs on every exit path, including early error returns, so the tier can never
            // stay marked as running.
            lock (_kilit) _aktifKademe = null;
        }
    }

    private TazelemeSonuc KademeAYurIc(int yıl)
    {
        var snap = _snapshot.Durum(yıl);
        if (!snap.Var || snap.Bozuk)
            return TazelemeSonuc.Hata("snapshot_yok",
                "Bu yıl için yerel snapshot yok ya da bozuk. Önce 'Tam tazele' yapın.");

        // Tam tazeleme devam ediyorsa delta uygulamak anlamsız.
        if (snap.Calisiyor)
            return TazelemeSonuc.Hata("calisiyor",
                "Tam tazeleme sürüyor — bitince delta gelecek.");

        var canliVeDelta = _saglayici.CanliVeDelta();
        // Both a null tuple and a tuple with a null Delta take the full-refresh path below. Tam
        // may still be usable for that path.
        if (canliVeDelta is not { Delta: { } delta })
        {
            // ERP delta desteklemiyor → otomatik tam tazelemeye düş.
            _gunluk?.Bilgi("tazeleme",
                $"Delta yok (ERP desteklemiyor) → tam tazeleme tetiklendi (yıl={yıl}).");
            var canliVeri = canliVeDelta?.Tam;
            if (canliVeri == null)
                return TazelemeSonuc.Hata("ayar_eksik", "Canlı bağlantı kurulamadı.");
            // The full refresh is reported as kademe "C" with zero counts, because nothing has
            // been applied yet when this returns.
            _snapshot.Al(yıl, canliVeri);
            return TazelemeSonuc.Ok("C", 0, 0, 0,
                "Adaptör delta desteklemiyor; tam tazeleme arka planda başlatıldı.");
        }

        var baslangic = DateTime.UtcNow;
        var dosya = _snapshot.DosyaYolu(yıl);
        // Watermark meta'dan RoundtripKind ile okunur; yoksa snapshot'ın alındığı
        // zaman yerel saate çevrilerek kullanılır.
        DateTime watermark;
        using (var okuma = SqliteSnapshotDepo.AcSaltOkunur(dosya))
        {
            var metaIçindekiWatermark = okuma.MetaAnahtarOku(MetaAnahtar.WatermarkUtc);
            // A meta value that is present but unparsable falls through to the snapshot time, or
            // to DateTime.MinValue when there is no meta. With MinValue, every record counts as
            // changed.
            if (metaIçindekiWatermark != null && DateTime.TryParse(metaIçindekiWatermark,
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var okunan))
                watermark = okunan;
            else
                watermark = snap.Meta is { } sm
                    ? DateTime.SpecifyKind(sm.AlindiUtc, DateTimeKind.Utc).ToLocalTime()
                    : DateTime.MinValue;
        }

        DeltaSonuc sonuç;
        try
        {
            sonuç = delta.DeğişenKayıtlar(yıl, watermark);
        }
        catch (Exception e)
        {
            HataYaz(dosya, e);
            _gunluk?.Hata("tazeleme", $"Kademe A başarısız (yıl={yıl})", e);
            return TazelemeSonuc.Hata("erp_hata", DostHata(e));
        }

        // UPSERT: etkilenen belgelerin satırları ve kalemleri yeniden yazılır;
        // değişiklik varsa özet tablolar da yeniden hesaplanır.
        var satışSayı = sonuç.Satışlar?.Count ?? 0;
        var satırSayı = sonuç.SatışSatırları?.Count ?? 0;
        var alışSayı = sonuç.AlışKalemleri?.Count ?? 0;
        // TopluIslem covers the data, the summaries and the meta. The watermark only moves if
        // every upsert succeeded.
        using (var yaz = SqliteSnapshotDepo.Ac(dosya))
        {
            // Tek atomik blok: ya tüm delta yazılır ya hiçbir şey.
            yaz.TopluIslem(() =>
            {
                if (sonuç.Satışlar is { Count: > 0 } s)
                    yaz.SatislariUpsert(s);
                if (sonuç.SatışSatırları is { } r)
                {
                    // When Satışlar is null or empty, the rows to replace are scoped by the SatisId
                    // values found in the rows themselves.
                    var kap = sonuç.Satışlar is { Count: > 0 } ks
                              ? ks.Select(x => x.Id).Distinct().ToList()
                              : r.Select(x => x.SatisId).Distinct().ToList();
                    yaz.SatisSatirlariDegistir(kap, r);
                }
                if (sonuç.AlışKalemleri is { Count: > 0 } a)
                {
                    var kap = a.Select(x => x.BelgeId).Distinct().ToList();
                    yaz.AlisKalemleriDegistir(kap, a);
                }
                // Summaries are recomputed only when at least one sale, row or purchase item
                // arrived. The meta keys are written either way.
                if (satışSayı + satırSayı + alışSayı > 0)
                    yaz.OzetleriHesapla();
                // The new watermark is stored with its Kind forced to Unspecified, so the "o"
                // string carries no offset. Reading it back with RoundtripKind then gives an
                // Unspecified DateTime, which is passed to DeğişenKayıtlar unchanged.
                yaz.MetaAnahtarYaz(MetaAnahtar.WatermarkUtc,
                    DateTime.SpecifyKind(sonuç.YeniWatermarkUtc, DateTimeKind.Unspecified)
                        .ToString("o", CultureInfo.InvariantCulture));
                yaz.MetaAnahtarYaz(MetaAnahtar.SonTazelemeUtc,
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                yaz.MetaAnahtarYaz(MetaAnahtar.SonKademe, "A");
                yaz.MetaAnahtarYaz(MetaAnahtar.SonHata, "");
            });
        }

        // Yazımdan sonra cache bayat kaldı; temizle.
        if (satışSayı + satırSayı + alışSayı > 0)
        {
            _önbellek.Temizle();
        }

        var geçenSn = (DateTime.UtcNow - baslangic).TotalSeconds;
        _gunluk?.Bilgi("tazeleme",
            $"Kademe A tamam (yıl={yıl}, satış={satışSayı}, satır={satırSayı}, " +
            $"alış={alışSayı}, süre={geçenSn:F1}sn).");
        return TazelemeSonuc.Ok("A", satışSayı, satırSayı, alışSayı,
            "Sıcak delta uygulandı.");
    }

    /// <summary>
    /// Kademe B — İlık Parmak İzi Süpürmesi. Son <see cref="KademeBPencereGün"/>
    /// günün (bugüne kadar) parmak izlerini DB'den çekip yereldekiyle karşılaştırır,
    /// farklı olanları güncelleyip snapshot'a uygular, ERP'de olmayanları siler.
    /// Watermark DEĞİŞMEZ; yalnız log + son kademe B meta değerleri yazılır.
    /// </summary>
    public TazelemeSonuc KademeBYur(int yıl)
    {
        lock (_kilit)
        {
            if (_aktifKademe != null)
                return TazelemeSonuc.Hata("calisiyor",
                    $"Zaten {_aktifKademe} kademesi sürüyor.");
            _aktifKademe = "B";
        }
        using var islemKapı = _islem?.SnapshotBaslat();
        try
        {
            return KademeBYurIc(yıl);
        }
        catch (Exception e)
        {
            try { HataYaz(_snapshot.DosyaYolu(yıl), e); } catch { }
            _gunluk?.Hata("tazeleme", $"Kademe B beklenmedik hata (yıl={yıl})", e);
            return TazelemeSonuc.Hata("beklenmedik", DostHata(e));
        }
        finally
        {
            lock (_kilit) _aktifKademe = null;
        }
    }

    private TazelemeSonuc KademeBYurIc(int yıl)
    {
        var snap = _snapshot.Durum(yıl);
        if (!snap.Var || snap.Bozuk)
            return TazelemeSonuc.Hata("snapshot_yok", "Yerel snapshot yok ya da bozuk.");
        if (snap.Calisiyor)
            return TazelemeSonuc.Hata("calisiyor", "Tam tazeleme sürüyor.");

        var canliVeDelta = _saglayici.CanliVeDelta();
        if (canliVeDelta is not { Delta: { } delta })
            return TazelemeSonuc.Hata("delta_yok",
                "Adaptör parmak izi süpürmesini desteklemiyor.");

        var dosya = _snapshot.DosyaYolu(yıl);
        // Pencere: bugüne göre son N gün, ama yıla sığacak şekilde kırpılır.
        var bugun = DateTime.Today;
        // The window runs from 30 days before today to today, clipped to the target year. For a
        // past year, bugun becomes Dec 31 while pencereBaşı stays 30 days before today. The window is
        // therefore empty, and skipped, unless today is within the first 30 days of the following
        // year.
        var pencereBaşı = bugun.AddDays(-KademeBPencereGün);
        var yılBaşı = new DateTime(yıl, 1, 1);
        var yılSonu = new DateTime(yıl, 12, 31);
        if (pencereBaşı < yılBaşı) pencereBaşı = yılBaşı;
        if (bugun > yılSonu) bugun = yılSonu;
        if (pencereBaşı > bugun)
            return TazelemeSonuc.Ok("B", 0, 0, 0, "Yıl penceresi geçmiş — atlandı.");

        var baslangic = DateTime.UtcNow;

        IReadOnlyList<SatisParmakIzi> erpİzleri, yerelİzler;
        try
        {
            erpİzleri = delta.SatışParmakİzleri(pencereBaşı, bugun);
        }
        catch (Exception e)
        {
            HataYaz(dosya, e);
            _gunluk?.Hata("tazeleme", "Kademe B (ERP parmak izi) başarısız", e);
            return TazelemeSonuc.Hata("erp_hata", DostHata(e));
        }

        using (var okuma = SqliteSnapshotDepo.AcSaltOkunur(dosya))
        {
            yerelİzler = okuma.SatisParmakIzleri(pencereBaşı, bugun);
        }

        // ToDictionary throws on a duplicate Id. The outer catch in KademeBYur then reports it as
        // "beklenmedik".
        var erpMap = erpİzleri.ToDictionary(x => x.Id, x => x.Hash);
        var yerMap = yerelİzler.ToDictionary(x => x.Id, x => x.Hash);

        var farkli = new List<long>();
        foreach (var (id, hash) in erpMap)
        {
            // An Id counts as different if it is missing locally (new) or if its hash differs
            // (changed).
            if (!yerMap.TryGetValue(id, out var yerelHash) || yerelHash != hash)
                farkli.Add(id);
        }
        // Ids that exist locally within the window but are absent from the ERP list are deleted.
        var sil = yerMap.Keys.Where(id => !erpMap.ContainsKey(id)).ToList();

        int güncellendi = 0, silindi = 0;
        if (farkli.Count > 0 || sil.Count > 0)
        {
            DeltaSonuc çekilen;
            if (farkli.Count > 0)
            {
                // Yalnız farklı belge-id'leri ERP'den çek; sonra snapshot'a uygula.
                // Yerelde olup ERP'de olmayan belgeler ayrıca silinir.
                çekilen = delta.SatışlarIdIle(yıl, farkli);
            }
            else
            {
                // With deletions only, an empty result lets the same write block run without a
                // second ERP call.
                çekilen = new DeltaSonuc(null, null, null, null, null, DateTime.UtcNow);
            }

            using (var yaz = SqliteSnapshotDepo.Ac(dosya))
            {
                // These counters are assigned inside the lambda. They are reset here so that only
                // what this transaction wrote is counted.
                güncellendi = 0; silindi = 0;
                yaz.TopluIslem(() =>
                {
                    IReadOnlyList<Satis>? yeniSatışlar = null;
                    if (çekilen.Satışlar is { Count: > 0 } s)
                    {
                        yaz.SatislariUpsert(s);
                        güncellendi = s.Count;
                        yeniSatışlar = s;
                    }
                    if (çekilen.SatışSatırları is { } r)
                    {
                        // Row replacement is scoped to the fetched sales when there are any.
                        // Otherwise it is scoped to the SatisId values in the rows.
                        var kap = yeniSatışlar?.Select(x => x.Id).Distinct().ToList()
                                  ?? r.Select(x => x.SatisId).Distinct().ToList();
                        yaz.SatisSatirlariDegistir(kap, r);
                    }
                    if (sil.Count > 0)
                    {
                        yaz.SatislariSil(sil);
                        silindi = sil.Count;
                    }
                    // Summaries are recomputed only if something was upserted or deleted. The meta
                    // timestamps are still refreshed.
                    if (güncellendi + silindi > 0)
                        yaz.OzetleriHesapla();
                    yaz.MetaAnahtarYaz(MetaAnahtar.SonKademeBUtc,
                        DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    yaz.MetaAnahtarYaz(MetaAnahtar.SonTazelemeUtc,
                        DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    yaz.MetaAnahtarYaz(MetaAnahtar.SonKademe, "B");
                    yaz.MetaAnahtarYaz(MetaAnahtar.SonHata, "");
                });
            }
        }
        else
        {
            // Hiçbir fark yok — yine de son kademe B zamanını işaretle.
            using (var yaz = SqliteSnapshotDepo.Ac(dosya))
            {
                yaz.MetaAnahtarYaz(MetaAnahtar.SonKademeBUtc,
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                yaz.MetaAnahtarYaz(MetaAnahtar.SonTazelemeUtc,
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                yaz.MetaAnahtarYaz(MetaAnahtar.SonKademe, "B");
                yaz.MetaAnahtarYaz(MetaAnahtar.SonHata, "");
            }
        }

        if (güncellendi + silindi > 0)
        {
            _önbellek.Temizle();
        }

        var geçenSn = (DateTime.UtcNow - baslangic).TotalSeconds;
        _gunluk?.Bilgi("tazeleme",
            $"Kademe B tamam (yıl={yıl}, pencere {pencereBaşı:yyyy-MM-dd}→{bugun:yyyy-MM-dd}, " +
            $"güncel/eklendi={güncellendi}, silindi={silindi}, süre={geçenSn:F1}sn).");
        // Only the update count goes into the first count slot. Deletions appear only in the
        // message text.
        return TazelemeSonuc.Ok("B", güncellendi, 0, 0,
            $"Parmak izi süpürmesi: {güncellendi} güncellendi, {silindi} silindi.");
    }

    public TazelemeDurum Durum(int yıl)
    {
        var durum = _snapshot.Durum(yıl);
        if (!durum.Var || durum.Bozuk)
            return new TazelemeDurum(SnapshotVar: false, SnapshotBozuk: durum.Bozuk,
                AktifKademe: AktifKademe, null, null, null, null, null, null);
        var dosya = _snapshot.DosyaYolu(yıl);
        DateTime? sonTazelemeUtc = null, watermark = null, sonKademeBUtc = null;
        string? sonKademe = null, sonHata = null;
        try
        {
            using var d = SqliteSnapshotDepo.AcSaltOkunur(dosya);
            sonTazelemeUtc = ParseUtc(d.MetaAnahtarOku(MetaAnahtar.SonTazelemeUtc));
            watermark = ParseUtc(d.MetaAnahtarOku(MetaAnahtar.WatermarkUtc));
            sonKademeBUtc = ParseUtc(d.MetaAnahtarOku(MetaAnahtar.SonKademeBUtc));
            sonKademe = d.MetaAnahtarOku(MetaAnahtar.SonKademe);
            // A blank stored error, written as "" after a successful run, is reported as null.
            sonHata = string.IsNullOrWhiteSpace(d.MetaAnahtarOku(MetaAnahtar.SonHata))
                ? null : d.MetaAnahtarOku(MetaAnahtar.SonHata);
        }
        catch
        {
            // Meta okunamadı — alanlar null kalır.
        }

        // "Tam tazeleme" meta'da set edilmiyor; snapshot'ın Meta.AlindiUtc'si o değeri
        // taşıyor. SonTazelemeUtc null ise ya da snapshot daha yeniyse oradan al.
        var etkinSon = sonTazelemeUtc;
        // Whichever is later wins: the recorded tier refresh or the snapshot's own capture time.
        if (durum.Meta is { } m && (!etkinSon.HasValue || m.AlindiUtc > etkinSon.Value))
            etkinSon = m.AlindiUtc;

        // The age is clamped at zero in case a stored time is ahead of the clock. Minutes are
        // truncated, so 90.9 minutes reports as 90.
        int? gerçeklikYaşı = etkinSon.HasValue
            ? (int)Math.Max(0, (DateTime.UtcNow - etkinSon.Value).TotalMinutes)
            : null;

        return new TazelemeDurum(
            SnapshotVar: true, SnapshotBozuk: false, AktifKademe: AktifKademe,
            SonTazelemeUtc: etkinSon,
            SonKademe: sonKademe,
            WatermarkUtc: watermark,
            SonKademeBUtc: sonKademeBUtc,
            SonHata: sonHata,
            DakikaYaşı: gerçeklikYaşı);
    }

    private static DateTime? ParseUtc(string? s)
    {
        if (s == null) return null;
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var d)) return null;
        // A value without an offset (Unspecified kind) is treated as local time by
        // ToUniversalTime.
        return d.ToUniversalTime();
    }

    private static void HataYaz(string yol, Exception e)
    {
        try
        {
            using var d = SqliteSnapshotDepo.Ac(yol);
            d.MetaAnahtarYaz(MetaAnahtar.SonHata, DostHata(e));
        }
        catch { /* yut — zaten hata yolundayız */ }
    }

    private static string DostHata(Exception e) => HataCevirici.Metin(e);

    /// <summary>Snapshot meta sözlüğünde tazeleme durumu için kullanılan anahtarlar.</summary>
    public static class MetaAnahtar
    {
        public const string WatermarkUtc = "tazeleme_watermark_utc";
        public const string SonTazelemeUtc = "tazeleme_son_utc";
        public const string SonKademe = "tazeleme_son_kademe";
        public const string SonHata = "tazeleme_son_hata";
        public const string SonKademeBUtc = "tazeleme_son_kademeB_utc";
    }
}
