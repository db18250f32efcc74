/*
 * SQLite-backed snapshot store. The `Ac` and `AcSaltOkunur` factories open one connection, and
 * every method then runs its commands on that connection. Full loads go through `TopluYaz`, which
 * deletes a table and refills it inside its own transaction. Delta writes go through
 * `TekKomutYaz`, the `*Degistir` methods and `SatislariSil`, which use `IslemBasla` to join the
 * transaction that `TopluIslem` publishes in `_ortakTx`, or open a transaction of their own when
 * none is published. Dates are stored as round-trip "o" strings, so range filters compare strings
 * and the summary SQL reads year and month with `substr`. `OzetleriHesapla` rebuilds the three
 * monthly summary tables from the detail rows present when it runs, so it must be called after the
 * detail writes it should reflect.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SirketAnaliz.Core.Kanonik;
using SirketAnaliz.Core.Snapshot;

namespace SirketAnaliz.Adapters.Snapshot;

/// <summary>
/// SQLite tabanlı <see cref="ISnapshotDepo"/>. Tablolar ve indeksler dosya
/// açılırken (<c>Ac</c>) garanti edilir.
///
/// <para>Para tutarları ve miktarlar SQLite'ta <c>TEXT</c> olarak
/// (invariant culture) tutulur ve okunurken <c>decimal</c>'e çevrilir.
/// Özet tabloları (<c>ozet_*</c>) <see cref="OzetleriHesapla"/> ile detay
/// tablolardan SQL <c>GROUP BY</c> ile üretilir.</para>
/// </summary>
public sealed class SqliteSnapshotDepo : ISnapshotDepo, IDisposable
{
    /// <summary>
    /// Written into `meta` only when the caller passes it in `SnapshotMeta`. `MetaOku` falls back
    /// to this value when the `sema_surum` key is missing or is not an integer.
    /// </summary>
    public const int SemaSurum = 4;

    /// <summary>
    /// Opened by a factory before the constructor runs, and owned by this instance. Every command
    /// in the class is created on it, and `Dispose` closes it.
    /// </summary>
    private readonly SqliteConnection _baglanti;

    /// <summary>
    /// <c>TopluIslem</c> ile açılan ortak işlem. <c>null</c>ken
    /// <see cref="IslemBasla"/> üzerinden çalışan her metot kendi işlemini
    /// açar; set edilmişken bu metotlar ortak işlemi paylaşır.
    /// </summary>
    private SqliteTransaction? _ortakTx;

    /// <summary>
    /// Private, so an instance exists only through `Ac` or `AcSaltOkunur`, each of which hands in
    /// an already opened connection.
    /// </summary>
    private SqliteSnapshotDepo(SqliteConnection baglanti)
    {
        _baglanti = baglanti;
    }

    /// <summary>
    /// Dosyayı açar (yoksa oluşturur) ve şemayı garanti eder.
    /// </summary>
    public static SqliteSnapshotDepo Ac(string dosyaYolu)
    {
        // `ReadWriteCreate` creates the file if it is missing. The connection-string builder
        // avoids hand-built strings when the path contains separators or quotes.
        var baglanti = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dosyaYolu,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false, // Dispose gerçekten kapatır: son kapanış WAL'ı ana dosyaya işler (snapshot yalnız ana dosyayla taşınır)
        }.ConnectionString);

        baglanti.Open();
        // Pragma ya da şema hata verirse açılan bağlantı bırakılır.
        try
        {
            // WAL + NORMAL: kilitlenmeyi ve sık görülen lock hatalarını azaltır
            // (Dashboard açıkken ingestion yazıyorsa okuyucular yazarı bloklamaz).
            using (var cmd = baglanti.CreateCommand())
            {
                cmd.CommandText = """
                    PRAGMA journal_mode = WAL;
                    PRAGMA synchronous  = NORMAL;
                    PRAGMA foreign_keys = ON;
                    PRAGMA temp_store   = MEMORY;
                    """;
                cmd.ExecuteNonQuery();
            }

            // Safe to run on an existing file because every statement uses IF NOT EXISTS. The same
            // property means an existing table is never altered, so a column added to the script
            // does not reach files created earlier.
            SemaKur(baglanti);
        }
        catch
        {
            // Closes the half-initialised connection so the file handle is released before the
            // caller sees the error.
            baglanti.Dispose();
            // A bare `throw` keeps the original exception and its stack trace.
            throw;
        }

        return new SqliteSnapshotDepo(baglanti);
    }

    /// <summary>
    /// Dosyayı salt-okunur açar; şema kurulmaz, dosyaya yazılmaz.
    /// </summary>
    public static SqliteSnapshotDepo AcSaltOkunur(string dosyaYolu)
    {
        var baglanti = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dosyaYolu,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false, // yeni snapshot eskisinin yerine taşınınca eski dosyaya açık kalmış bağlantı okunmasın
        }.ConnectionString);

        // Unlike `ReadWriteCreate`, read-only mode does not create a file, so opening a missing
        // path fails here.
        baglanti.Open();
        return new SqliteSnapshotDepo(baglanti);
    }

    /// <summary>
    /// Tabloları ve indeksleri yoksa oluşturur.
    /// </summary>
    private static void SemaKur(SqliteConnection c)
    {
        // The command is disposed right after the script runs; the connection stays open for the
        // instance.
        using (var cmd = c.CreateCommand())
        {
            // The `rowid_` AUTOINCREMENT keys in `satis_satiri` and `alis_kalem` grow with
            // insertion order. The readers use them as the last sort key, and the `(urun_id,
            // tarih, rowid_)` indexes match those ORDER BY clauses. The `belge_id` index on
            // `alis_kalem` serves the delete in `AlisKalemleriDegistir`. The `stok_durum` primary
            // key is the conflict target of `StokDurumuYaz`. Each summary table's primary key
            // equals its GROUP BY key in `OzetleriHesapla`, so a rebuild never collides with
            // itself.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS meta (
                    anahtar TEXT PRIMARY KEY,
                    deger   TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS magaza (
                    id        INTEGER PRIMARY KEY,
                    ad        TEXT NOT NULL,
                    magaza_mi INTEGER NOT NULL
                );
                CREATE TABLE IF NOT EXISTS urun (
                    id             INTEGER PRIMARY KEY,
                    kod            TEXT NOT NULL,
                    ad             TEXT NOT NULL,
                    grup_ad        TEXT,
                    kategori_ad    TEXT,
                    marka_ad       TEXT,
                    hedef_kar_yzd  TEXT,
                    tartili        INTEGER NOT NULL
                );
                CREATE TABLE IF NOT EXISTS kasiyer (
                    id INTEGER PRIMARY KEY,
                    ad TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS satis (
                    id          INTEGER PRIMARY KEY,
                    magaza_id   INTEGER NOT NULL,
                    tarih       TEXT    NOT NULL,
                    kasiyer_id  INTEGER,
                    belge_tipi  INTEGER NOT NULL,
                    tutar_haric TEXT    NOT NULL,
                    tutar_dahil TEXT    NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_satis_tarih_magaza
                    ON satis (tarih, magaza_id);
                CREATE TABLE IF NOT EXISTS satis_satiri (
                    rowid_ INTEGER PRIMARY KEY AUTOINCREMENT,
                    satis_id        INTEGER NOT NULL,
                    urun_id         INTEGER NOT NULL,
                    magaza_id       INTEGER NOT NULL,
                    tarih           TEXT    NOT NULL,
                    belge_tipi      INTEGER NOT NULL,
                    miktar          TEXT    NOT NULL,
                    birim_fiyat     TEXT    NOT NULL,
                    satir_haric     TEXT    NOT NULL,
                    satir_dahil     TEXT    NOT NULL,
                    birim_maliyet   TEXT    NOT NULL,
                    indirim_tutar   TEXT    NOT NULL,
                    maliyet_kaynagi INTEGER NOT NULL,
                    -- Zararına satış tutarı (KDV-hariç), ingestion'da DECIMAL ile
                    -- hesaplanıp yazılır (SatisSatiri.ZararTutar). Özet bunu TOPLAR;
                    -- böylece SQLite'ta double kıyas/sınıflama YOK → canlı ile aynı.
                    zarar_tutar     TEXT    NOT NULL DEFAULT '0'
                );
                CREATE INDEX IF NOT EXISTS ix_ss_urun_tarih
                    ON satis_satiri (urun_id, tarih, rowid_);
                CREATE INDEX IF NOT EXISTS ix_ss_tarih_magaza
                    ON satis_satiri (tarih, magaza_id);
                CREATE TABLE IF NOT EXISTS alis_kalem (
                    rowid_ INTEGER PRIMARY KEY AUTOINCREMENT,
                    belge_id         INTEGER NOT NULL DEFAULT 0,
                    urun_id          INTEGER NOT NULL,
                    tarih            TEXT    NOT NULL,
                    miktar           TEXT    NOT NULL,
                    birim_net_haric  TEXT    NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_ak_urun_tarih
                    ON alis_kalem (urun_id, tarih, rowid_);
                CREATE INDEX IF NOT EXISTS ix_ak_tarih
                    ON alis_kalem (tarih);
                -- Kademe A delta için: değişen fatura kalemlerini sil + yeniden ekle.
                CREATE INDEX IF NOT EXISTS ix_ak_belge ON alis_kalem (belge_id);
                CREATE TABLE IF NOT EXISTS stok_durum (
                    magaza_id INTEGER NOT NULL,
                    urun_id   INTEGER NOT NULL,
                    miktar    TEXT    NOT NULL,
                    PRIMARY KEY (magaza_id, urun_id)
                );
                CREATE INDEX IF NOT EXISTS ix_sd_magaza ON stok_durum (magaza_id);

                -- Pre-aggregated özet tabloları (Faz D). İngestion sonunda
                -- OzetleriHesapla() detay tablolardan SQL GROUP BY ile üretir.
                -- Dashboard ve toplama-tipli raporlar bunlardan okur → ms ölçeği.
                CREATE TABLE IF NOT EXISTS ozet_magaza_ay (
                    magaza_id           INTEGER NOT NULL,
                    yil                 INTEGER NOT NULL,
                    ay                  INTEGER NOT NULL,
                    satis_adet          TEXT    NOT NULL,
                    satis_haric         TEXT    NOT NULL,
                    satis_dahil         TEXT    NOT NULL,
                    iade_adet           TEXT    NOT NULL,
                    iade_haric          TEXT    NOT NULL,
                    iade_dahil          TEXT    NOT NULL,
                    iskonto_haric       TEXT    NOT NULL,
                    zarar_haric         TEXT    NOT NULL,
                    zararli_satir       INTEGER NOT NULL,
                    maliyetsiz_satir    INTEGER NOT NULL,
                    satis_belge_sayisi  INTEGER NOT NULL,
                    PRIMARY KEY (magaza_id, yil, ay)
                );
                CREATE INDEX IF NOT EXISTS ix_oma_yilay
                    ON ozet_magaza_ay (yil, ay);

                CREATE TABLE IF NOT EXISTS ozet_urun_magaza_ay (
                    urun_id              INTEGER NOT NULL,
                    magaza_id            INTEGER NOT NULL,
                    yil                  INTEGER NOT NULL,
                    ay                   INTEGER NOT NULL,
                    satis_adet           TEXT    NOT NULL,
                    satis_haric          TEXT    NOT NULL,
                    satis_dahil          TEXT    NOT NULL,
                    iade_adet            TEXT    NOT NULL,
                    iade_haric           TEXT    NOT NULL,
                    iade_dahil           TEXT    NOT NULL,
                    maliyet_haric        TEXT    NOT NULL,
                    tum_maliyet_guvenilir INTEGER NOT NULL,
                    iskonto_haric        TEXT    NOT NULL,
                    PRIMARY KEY (urun_id, magaza_id, yil, ay)
                );
                CREATE INDEX IF NOT EXISTS ix_ouma_magaza_yilay
                    ON ozet_urun_magaza_ay (magaza_id, yil, ay);
                CREATE INDEX IF NOT EXISTS ix_ouma_yilay
                    ON ozet_urun_magaza_ay (yil, ay);

                CREATE TABLE IF NOT EXISTS ozet_urun_ay (
                    urun_id          INTEGER NOT NULL,
                    yil              INTEGER NOT NULL,
                    ay               INTEGER NOT NULL,
                    satis_adet       TEXT    NOT NULL,
                    satis_haric      TEXT    NOT NULL,
                    satis_dahil      TEXT    NOT NULL,
                    alis_adet        TEXT    NOT NULL,
                    alis_net_haric   TEXT    NOT NULL,
                    PRIMARY KEY (urun_id, yil, ay)
                );
                CREATE INDEX IF NOT EXISTS ix_oua_yilay ON ozet_urun_ay (yil, ay);
                """;
            // One call creates every table and index listed in the script.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null when any of `erp`, `db_kimlik`, `yil` or `alindi_utc` is missing or unparsable.
    /// Only `sema_surum` is optional.
    /// </summary>
    public SnapshotMeta? MetaOku()
    {
        // Reads the whole `meta` table once; each lookup below then comes from the dictionary.
        var sozluk = MetaSozluk();
        // A snapshot without the `erp` key is treated as having no metadata at all, not as partial
        // metadata.
        if (!sozluk.TryGetValue("erp", out var erp)) return null;
        if (!sozluk.TryGetValue("db_kimlik", out var kimlik)) return null;
        // Invariant culture, matching how `MetaYaz` writes the number. A key present with a value
        // such as "abc" also yields null.
        if (!sozluk.TryGetValue("yil", out var yilMetin)
            || !int.TryParse(yilMetin, NumberStyles.Integer, CultureInfo.InvariantCulture, out var yil))
            return null;
        // `RoundtripKind` keeps the trailing Z that `MetaYaz` writes, so the value parses back
        // with `DateTimeKind.Utc` and is not shifted to local time.
        if (!sozluk.TryGetValue("alindi_utc", out var alindiMetin)
            || !DateTime.TryParse(alindiMetin, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var alindi))
            return null;

        // If the key is absent or not an integer, the current `SemaSurum` (4) is reported. A file
        // written without a version therefore looks current to callers.
        var surumVarsa = sozluk.TryGetValue("sema_surum", out var surumMetin)
            && int.TryParse(surumMetin, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
            ? s : SemaSurum;

        // Built only after all required keys parsed, so the result is never partially filled.
        return new SnapshotMeta(surumVarsa, erp, kimlik, yil, alindi);
    }

    /// <summary>
    /// Writes the five keys as upserts in a single transaction, so a reader never sees a mix of old
    /// and new metadata. Because it calls `BeginTransaction` itself, and Microsoft.Data.Sqlite
    /// rejects nested transactions, it cannot run inside `TopluIslem`. Use `MetaAnahtarYaz` there.
    /// </summary>
    public void MetaYaz(SnapshotMeta meta)
    {
        // Disposing this transaction without a commit, for example when a `Set` throws, rolls back
        // every key written so far.
        using var tx = _baglanti.BeginTransaction();

        // Local helper that captures `tx`, so each key's command joins the same transaction.
        void Set(string anahtar, string deger)
        {
            using var c = _baglanti.CreateCommand();
            c.Transaction = tx;
            // `ON CONFLICT(anahtar)` relies on the primary key of `meta`. Rewriting an existing
            // key replaces its value instead of failing.
            c.CommandText = """
                INSERT INTO meta (anahtar, deger) VALUES ($k, $v)
                ON CONFLICT(anahtar) DO UPDATE SET deger = excluded.deger;
                """;
            c.Parameters.AddWithValue("$k", anahtar);
            c.Parameters.AddWithValue("$v", deger);
            c.ExecuteNonQuery();
        }

        // Invariant formatting keeps the value parseable by `MetaOku` whatever the current culture
        // is.
        Set("sema_surum", meta.SemaSurum.ToString(CultureInfo.InvariantCulture));
        Set("erp", meta.Erp);
        Set("db_kimlik", meta.DbKimlik);
        Set("yil", meta.Yil.ToString(CultureInfo.InvariantCulture));
        // `ToUniversalTime` treats an `Unspecified` value as local time. The "o" format of the
        // resulting UTC value ends in Z, for example `2024-03-05T09:00:00.0000000Z`.
        Set("alindi_utc", meta.AlindiUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));

        // Nothing reaches the file until this commit.
        tx.Commit();
    }

    /// <summary>
    /// Collects every `meta` row into an ordinal, case-sensitive dictionary. Keys must match
    /// exactly as written, including case.
    /// </summary>
    private Dictionary<string, string> MetaSozluk()
    {
        using var cmd = _baglanti.CreateCommand();
        cmd.CommandText = "SELECT anahtar, deger FROM meta";
        using var r = cmd.ExecuteReader();
        // Ordinal comparison avoids culture-sensitive key matching such as the Turkish dotted and
        // dotless i.
        var sozluk = new Dictionary<string, string>(StringComparer.Ordinal);
        while (r.Read())
        {
            // The indexer assigns rather than adds. Duplicates cannot occur anyway, because
            // `anahtar` is the primary key.
            sozluk[r.GetString(0)] = r.GetString(1);
        }
        return sozluk;
    }

    // ------------------------------------------------------------------
    // Boyut tabloları — Truncate-and-Load (SQL DELETE + INSERT).
    // ------------------------------------------------------------------

    public void MagazalariYaz(IEnumerable<Magaza> kayitlar)
        => TopluYaz("DELETE FROM magaza;", """
            INSERT INTO magaza (id, ad, magaza_mi) VALUES ($id, $ad, $m);
            """,
           kayitlar,
           cmd =>
           {
               // Parameters are declared once with their SQLite types. Only their values change
               // per record, which lets `TopluYaz` prepare the insert a single time.
               cmd.Parameters.Add("$id", SqliteType.Integer);
               cmd.Parameters.Add("$ad", SqliteType.Text);
               cmd.Parameters.Add("$m", SqliteType.Integer);
           },
           (cmd, k) =>
           {
               cmd.Parameters["$id"].Value = k.Id;
               cmd.Parameters["$ad"].Value = k.Ad;
               // SQLite has no boolean type, so the flag is stored as 1 or 0. `Magazalar` reads it
               // back as non-zero.
               cmd.Parameters["$m"].Value = k.MağazaMı ? 1 : 0;
           });

    public void UrunleriYaz(IEnumerable<Urun> kayitlar)
        => TopluYaz("DELETE FROM urun;", """
            INSERT INTO urun (id, kod, ad, grup_ad, kategori_ad, marka_ad,
                              hedef_kar_yzd, tartili)
            VALUES ($id, $kod, $ad, $g, $kat, $m, $h, $t);
            """,
           kayitlar,
           cmd =>
           {
               cmd.Parameters.Add("$id", SqliteType.Integer);
               cmd.Parameters.Add("$kod", SqliteType.Text);
               cmd.Parameters.Add("$ad", SqliteType.Text);
               cmd.Parameters.Add("$g", SqliteType.Text);
               cmd.Parameters.Add("$kat", SqliteType.Text);
               cmd.Parameters.Add("$m", SqliteType.Text);
               cmd.Parameters.Add("$h", SqliteType.Text);
               cmd.Parameters.Add("$t", SqliteType.Integer);
           },
           (cmd, k) =>
           {
               cmd.Parameters["$id"].Value = k.Id;
               cmd.Parameters["$kod"].Value = k.Kod;
               cmd.Parameters["$ad"].Value = k.Ad;
               // A C# null must be passed as `DBNull.Value` for the column to receive SQL NULL.
               // `Urunler` maps that NULL back to null.
               cmd.Parameters["$g"].Value = (object?)k.GrupAd ?? DBNull.Value;
               cmd.Parameters["$kat"].Value = (object?)k.KategoriAd ?? DBNull.Value;
               cmd.Parameters["$m"].Value = (object?)k.MarkaAd ?? DBNull.Value;
               // The nullable decimal is stored as text. `Urunler` turns it back into a decimal
               // with `GetDecimal`, or into null.
               cmd.Parameters["$h"].Value = (object?)k.HedefKarYuzde ?? DBNull.Value;
               // Same 1/0 encoding as `magaza_mi`. `Urunler` reads it back as non-zero.
               cmd.Parameters["$t"].Value = k.Tartılı ? 1 : 0;
           });

    public void KasiyerleriYaz(IEnumerable<Kasiyer> kayitlar)
        => TopluYaz("DELETE FROM kasiyer;", """
            INSERT INTO kasiyer (id, ad) VALUES ($id, $ad);
            """,
           kayitlar,
           cmd =>
           {
               cmd.Parameters.Add("$id", SqliteType.Integer);
               cmd.Parameters.Add("$ad", SqliteType.Text);
           },
           (cmd, k) =>
           {
               cmd.Parameters["$id"].Value = k.Id;
               cmd.Parameters["$ad"].Value = k.Ad;
           });

    // ------------------------------------------------------------------
    // Gerçek tablolar — tam yenileme Truncate-and-Load; delta/Kademe A
    // için aşağıdaki Upsert/Degistir/Sil metotları kullanılır.
    // ------------------------------------------------------------------

    public void SatislariYaz(IEnumerable<Satis> kayitlar)
        => TopluYaz("DELETE FROM satis;", """
            INSERT INTO satis (id, magaza_id, tarih, kasiyer_id, belge_tipi,
                               tutar_haric, tutar_dahil)
            VALUES ($id, $mg, $t, $ks, $bt, $h, $d);
            """,
           kayitlar,
           cmd =>
           {
               cmd.Parameters.Add("$id", SqliteType.Integer);
               cmd.Parameters.Add("$mg", SqliteType.Integer);
               cmd.Parameters.Add("$t", SqliteType.Text);
               cmd.Parameters.Add("$ks", SqliteType.Integer);
               cmd.Parameters.Add("$bt", SqliteType.Integer);
               cmd.Parameters.Add("$h", SqliteType.Text);
               cmd.Parameters.Add("$d", SqliteType.Text);
           },
           (cmd, k) =>
           {
               cmd.Parameters["$id"].Value = k.Id;
               cmd.Parameters["$mg"].Value = k.MağazaId;
               // Stored in the "o" round-trip form so string comparisons in the range filters and
               // the `substr` calls in the summary SQL see a fixed `yyyy-MM-dd` prefix.
               cmd.Parameters["$t"].Value = TarihYaz(k.Tarih);
               // A missing cashier becomes NULL. `Satislar` reads it back as a null `int?`.
               cmd.Parameters["$ks"].Value = (object?)k.KasiyerId ?? DBNull.Value;
               // The enum is stored as its integer. The summary SQL treats 0 as a sale and 1 as a
               // return.
               cmd.Parameters["$bt"].Value = (int)k.BelgeTipi;
               cmd.Parameters["$h"].Value = k.ToplamTutar.Hariç;
               cmd.Parameters["$d"].Value = k.ToplamTutar.Dahil;
           });

    /// <summary>
    /// Replaces every sales line with the given sequence. The summary tables are not touched, so
    /// `OzetleriHesapla` has to run afterwards for them to match.
    /// </summary>
    public void SatisSatirlariYaz(IEnumerable<SatisSatiri> kayitlar)
        => TopluYaz("DELETE FROM satis_satiri;", """
            INSERT INTO satis_satiri (satis_id, urun_id, magaza_id, tarih,
                                      belge_tipi, miktar, birim_fiyat,
                                      satir_haric, satir_dahil, birim_maliyet,
                                      indirim_tutar, maliyet_kaynagi, zarar_tutar)
            VALUES ($s, $u, $mg, $t, $bt, $mk, $bf, $sh, $sd, $bm, $i, $mk2, $zt);
            """,
           kayitlar,
           cmd =>
           {
               cmd.Parameters.Add("$s", SqliteType.Integer);
               cmd.Parameters.Add("$u", SqliteType.Integer);
               cmd.Parameters.Add("$mg", SqliteType.Integer);
               cmd.Parameters.Add("$t", SqliteType.Text);
               cmd.Parameters.Add("$bt", SqliteType.Integer);
               cmd.Parameters.Add("$mk", SqliteType.Text);
               cmd.Parameters.Add("$bf", SqliteType.Text);
               cmd.Parameters.Add("$sh", SqliteType.Text);
               cmd.Parameters.Add("$sd", SqliteType.Text);
               cmd.Parameters.Add("$bm", SqliteType.Text);
               cmd.Parameters.Add("$i", SqliteType.Text);
               // `$mk2` carries `maliyet_kaynagi`. It is distinct from `$mk`, which carries
               // `miktar`.
               cmd.Parameters.Add("$mk2", SqliteType.Integer);
               cmd.Parameters.Add("$zt", SqliteType.Text);
           },
           (cmd, k) =>
           {
               cmd.Parameters["$s"].Value = k.SatisId;
               cmd.Parameters["$u"].Value = k.UrunId;
               cmd.Parameters["$mg"].Value = k.MağazaId;
               cmd.Parameters["$t"].Value = TarihYaz(k.Tarih);
               cmd.Parameters["$bt"].Value = (int)k.BelgeTipi;
               cmd.Parameters["$mk"].Value = k.Miktar;
               cmd.Parameters["$bf"].Value = k.BirimFiyat;
               cmd.Parameters["$sh"].Value = k.SatırTutar.Hariç;
               cmd.Parameters["$sd"].Value = k.SatırTutar.Dahil;
               cmd.Parameters["$bm"].Value = k.BirimMaliyet;
               cmd.Parameters["$i"].Value = k.İndirimTutar;
               cmd.Parameters["$mk2"].Value = (int)k.MaliyetKaynagi;
               // Stored exactly as computed upstream. The summary SQL only sums this column and
               // tests it for > 0; it never recomputes it.
               cmd.Parameters["$zt"].Value = k.ZararTutar;
           });

    /// <summary>
    /// Replaces all purchase lines. `belge_id` is what `AlisKalemleriDegistir` later deletes by.
    /// </summary>
    public void AlisKalemleriYaz(IEnumerable<AlisKalem> kayitlar)
        => TopluYaz("DELETE FROM alis_kalem;", """
            INSERT INTO alis_kalem (belge_id, urun_id, tarih, miktar, birim_net_haric)
            VALUES ($bid, $u, $t, $m, $b);
            """,
           kayitlar,
           cmd =>
           {
               cmd.Parameters.Add("$bid", SqliteType.Integer);
               cmd.Parameters.Add("$u", SqliteType.Integer);
               cmd.Parameters.Add("$t", SqliteType.Text);
               cmd.Parameters.Add("$m", SqliteType.Text);
               cmd.Parameters.Add("$b", SqliteType.Text);
           },
           (cmd, k) =>
           {
               cmd.Parameters["$bid"].Value = k.BelgeId;
               cmd.Parameters["$u"].Value = k.UrunId;
               cmd.Parameters["$t"].Value = TarihYaz(k.Tarih);
               cmd.Parameters["$m"].Value = k.Miktar;
               cmd.Parameters["$b"].Value = k.BirimNetHariç;
           });

    /// <summary>
    /// After the DELETE the table is empty, so the ON CONFLICT clause matters only when the input
    /// repeats a store/product pair. The last occurrence wins: (3, 10, 5) followed by (3, 10, 8)
    /// leaves quantity 8.
    /// </summary>
    public void StokDurumuYaz(IEnumerable<StokDurum> kayitlar)
        => TopluYaz("DELETE FROM stok_durum;", """
            INSERT INTO stok_durum (magaza_id, urun_id, miktar)
            VALUES ($mg, $u, $m)
            ON CONFLICT(magaza_id, urun_id) DO UPDATE SET miktar = excluded.miktar;
            """,
           kayitlar,
           cmd =>
           {
               cmd.Parameters.Add("$mg", SqliteType.Integer);
               cmd.Parameters.Add("$u", SqliteType.Integer);
               cmd.Parameters.Add("$m", SqliteType.Text);
           },
           (cmd, k) =>
           {
               cmd.Parameters["$mg"].Value = k.MağazaId;
               cmd.Parameters["$u"].Value = k.UrunId;
               cmd.Parameters["$m"].Value = k.Miktar;
           });

    // ------------------------------------------------------------------
    // Delta / Kademe A (UPSERT, truncate YOK)
    // ------------------------------------------------------------------
    //
    // TopluYaz tabloyu tamamen silip yeniden doldurur; delta'da yalnız
    // değişen kayıtlar geldiği için aşağıdaki metotlar var olan kaydı
    // ON CONFLICT ile günceller ya da değişen belgelerin satırlarını silip
    // yeniden ekler. TopluIslem içinde çağrılınca ortak işlemi paylaşırlar.

    public void SatislariUpsert(IEnumerable<Satis> kayitlar)
        => TekKomutYaz("""
            INSERT INTO satis (id, magaza_id, tarih, kasiyer_id, belge_tipi,
                               tutar_haric, tutar_dahil)
            VALUES ($id, $mg, $t, $ks, $bt, $h, $d)
            ON CONFLICT(id) DO UPDATE SET
                magaza_id   = excluded.magaza_id,
                tarih       = excluded.tarih,
                kasiyer_id  = excluded.kasiyer_id,
                belge_tipi  = excluded.belge_tipi,
                tutar_haric = excluded.tutar_haric,
                tutar_dahil = excluded.tutar_dahil;
            """,
            kayitlar,
            cmd =>
            {
                // The ON CONFLICT(id) clause overwrites every column of an existing sale and
                // inserts unknown ids. Sales not in the input stay as they are.
                cmd.Parameters.Add("$id", SqliteType.Integer);
                cmd.Parameters.Add("$mg", SqliteType.Integer);
                cmd.Parameters.Add("$t", SqliteType.Text);
                cmd.Parameters.Add("$ks", SqliteType.Integer);
                cmd.Parameters.Add("$bt", SqliteType.Integer);
                cmd.Parameters.Add("$h", SqliteType.Text);
                cmd.Parameters.Add("$d", SqliteType.Text);
            },
            (cmd, k) =>
            {
                cmd.Parameters["$id"].Value = k.Id;
                cmd.Parameters["$mg"].Value = k.MağazaId;
                cmd.Parameters["$t"].Value = TarihYaz(k.Tarih);
                cmd.Parameters["$ks"].Value = (object?)k.KasiyerId ?? DBNull.Value;
                cmd.Parameters["$bt"].Value = (int)k.BelgeTipi;
                cmd.Parameters["$h"].Value = k.ToplamTutar.Hariç;
                // The values go in through the same converters as `SatislariYaz`, so upserted rows
                // are indistinguishable from fully loaded ones.
                cmd.Parameters["$d"].Value = k.ToplamTutar.Dahil;
            });

    /// <summary>
    /// Değişen satışların satırlarını siler ve yeni satırları ekler.
    /// Silme, parametre sınırına takılmamak için 500'lük parçalar halinde
    /// yapılır.
    /// </summary>
    public void SatisSatirlariDegistir(
        IReadOnlyCollection<long> degisenSatisIdleri,
        IEnumerable<SatisSatiri> yeniSatirlar)
    {
        // With no changed ids the method returns before touching the database, and `yeniSatirlar`
        // is not enumerated at all.
        if (degisenSatisIdleri.Count == 0) return;

        // Inside `TopluIslem` this returns the shared transaction with `kendiSahibi` false.
        // Outside it, a new transaction is opened that this method owns.
        var (tx, kendiSahibi) = IslemBasla();
        // `using` accepts null, so only a transaction this method opened is disposed here.
        // Disposing it uncommitted after an exception rolls back the deletes and inserts.
        using var _ = kendiSahibi ? tx : null;

        // For 1203 ids the chunks hold 500, 500 and 203 ids, each deleted with its own statement.
        foreach (var chunk in degisenSatisIdleri.Chunk(500))
        {
            using (var c = _baglanti.CreateCommand())
            {
                c.Transaction = tx;
                // Builds placeholders `$s0` to `$sN-1`, one per id in the chunk. The ids are bound
                // as parameters, never spliced into the SQL text.
                var ph = string.Join(",", chunk.Select((_, i) => $"$s{i}"));
                c.CommandText = $"DELETE FROM satis_satiri WHERE satis_id IN ({ph})";
                for (var i = 0; i < chunk.Length; i++)
                    c.Parameters.AddWithValue($"$s{i}", chunk[i]);
                c.ExecuteNonQuery();
            }
        }

        // Inserts start only after every delete, so a changed sale ends up with exactly the lines
        // supplied here. The lines are inserted as given; nothing checks that their `satis_id` is
        // among the deleted ids.
        using var cmd = _baglanti.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO satis_satiri (satis_id, urun_id, magaza_id, tarih,
                                      belge_tipi, miktar, birim_fiyat,
                                      satir_haric, satir_dahil, birim_maliyet,
                                      indirim_tutar, maliyet_kaynagi, zarar_tutar)
            VALUES ($s, $u, $mg, $t, $bt, $mk, $bf, $sh, $sd, $bm, $i, $mk2, $zt);
            """;
        cmd.Parameters.Add("$s", SqliteType.Integer);
        cmd.Parameters.Add("$u", SqliteType.Integer);
        cmd.Parameters.Add("$mg", SqliteType.Integer);
        cmd.Parameters.Add("$t", SqliteType.Text);
        cmd.Parameters.Add("$bt", SqliteType.Integer);
        cmd.Parameters.Add("$mk", SqliteType.Text);
        cmd.Parameters.Add("$bf", SqliteType.Text);
        cmd.Parameters.Add("$sh", SqliteType.Text);
        cmd.Parameters.Add("$sd", SqliteType.Text);
        cmd.Parameters.Add("$bm", SqliteType.Text);
        cmd.Parameters.Add("$i", SqliteType.Text);
        cmd.Parameters.Add("$mk2", SqliteType.Integer);
        cmd.Parameters.Add("$zt", SqliteType.Text);
        // Prepared once and reused for every line; only the parameter values change between
        // executions.
        cmd.Prepare();

        foreach (var k in yeniSatirlar)
        {
            cmd.Parameters["$s"].Value = k.SatisId;
            cmd.Parameters["$u"].Value = k.UrunId;
            cmd.Parameters["$mg"].Value = k.MağazaId;
            cmd.Parameters["$t"].Value = TarihYaz(k.Tarih);
            cmd.Parameters["$bt"].Value = (int)k.BelgeTipi;
            cmd.Parameters["$mk"].Value = k.Miktar;
            cmd.Parameters["$bf"].Value = k.BirimFiyat;
            cmd.Parameters["$sh"].Value = k.SatırTutar.Hariç;
            cmd.Parameters["$sd"].Value = k.SatırTutar.Dahil;
            cmd.Parameters["$bm"].Value = k.BirimMaliyet;
            cmd.Parameters["$i"].Value = k.İndirimTutar;
            cmd.Parameters["$mk2"].Value = (int)k.MaliyetKaynagi;
            cmd.Parameters["$zt"].Value = k.ZararTutar;
            cmd.ExecuteNonQuery();
        }

        // In the shared case the caller's `TopluIslem` commits. Until then the changes stay
        // invisible to other connections.
        if (kendiSahibi) tx.Commit();
    }

    /// <summary>
    /// Delta/Kademe A — alış fatura kalemleri: değişen faturaların
    /// (<c>belge_id</c>) kalemlerini tamamen siler ve yenilerini ekler.
    /// Silme, parametre sınırına takılmamak için 500'lük parçalar halinde
    /// yapılır.
    /// </summary>
    public void AlisKalemleriDegistir(
        IReadOnlyCollection<long> degisenBelgeIdleri,
        IEnumerable<AlisKalem> yeniKalemler)
    {
        // Empty id list: nothing is deleted, and `yeniKalemler` is not enumerated.
        if (degisenBelgeIdleri.Count == 0) return;

        var (tx, kendiSahibi) = IslemBasla();
        // Disposes only a transaction opened here. A shared transaction is left for `TopluIslem`
        // to finish.
        using var _ = kendiSahibi ? tx : null;

        // The `ix_ak_belge` index lets each chunked delete find a document's lines without
        // scanning the table.
        foreach (var chunk in degisenBelgeIdleri.Chunk(500))
        {
            using (var c = _baglanti.CreateCommand())
            {
                c.Transaction = tx;
                var ph = string.Join(",", chunk.Select((_, i) => $"$b{i}"));
                c.CommandText = $"DELETE FROM alis_kalem WHERE belge_id IN ({ph})";
                for (var i = 0; i < chunk.Length; i++)
                    c.Parameters.AddWithValue($"$b{i}", chunk[i]);
                c.ExecuteNonQuery();
            }
        }

        // Inserts run after all deletes in the same transaction, so a changed invoice's old lines
        // and new lines never coexist after commit.
        using var cmd = _baglanti.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO alis_kalem (belge_id, urun_id, tarih, miktar, birim_net_haric)
            VALUES ($bid, $u, $t, $m, $b);
            """;
        cmd.Parameters.Add("$bid", SqliteType.Integer);
        cmd.Parameters.Add("$u", SqliteType.Integer);
        cmd.Parameters.Add("$t", SqliteType.Text);
        cmd.Parameters.Add("$m", SqliteType.Text);
        cmd.Parameters.Add("$b", SqliteType.Text);
        cmd.Prepare();

        foreach (var k in yeniKalemler)
        {
            cmd.Parameters["$bid"].Value = k.BelgeId;
            cmd.Parameters["$u"].Value = k.UrunId;
            cmd.Parameters["$t"].Value = TarihYaz(k.Tarih);
            cmd.Parameters["$m"].Value = k.Miktar;
            cmd.Parameters["$b"].Value = k.BirimNetHariç;
            cmd.ExecuteNonQuery();
        }

        if (kendiSahibi) tx.Commit();
    }

    /// <summary>
    /// A delta product upsert. Unlike `UrunleriYaz`, products missing from the input are kept.
    /// </summary>
    public void UrunleriUpsert(IEnumerable<Urun> kayitlar)
        => TekKomutYaz("""
            INSERT INTO urun (id, kod, ad, grup_ad, kategori_ad, marka_ad,
                              hedef_kar_yzd, tartili)
            VALUES ($id, $kod, $ad, $g, $kat, $m, $h, $t)
            ON CONFLICT(id) DO UPDATE SET
                kod = excluded.kod, ad = excluded.ad,
                grup_ad = excluded.grup_ad, kategori_ad = excluded.kategori_ad,
                marka_ad = excluded.marka_ad, hedef_kar_yzd = excluded.hedef_kar_yzd,
                tartili = excluded.tartili;
            """,
            kayitlar,
            cmd =>
            {
                cmd.Parameters.Add("$id", SqliteType.Integer);
                cmd.Parameters.Add("$kod", SqliteType.Text);
                cmd.Parameters.Add("$ad", SqliteType.Text);
                cmd.Parameters.Add("$g", SqliteType.Text);
                cmd.Parameters.Add("$kat", SqliteType.Text);
                cmd.Parameters.Add("$m", SqliteType.Text);
                cmd.Parameters.Add("$h", SqliteType.Text);
                cmd.Parameters.Add("$t", SqliteType.Integer);
            },
            (cmd, k) =>
            {
                cmd.Parameters["$id"].Value = k.Id;
                cmd.Parameters["$kod"].Value = k.Kod;
                cmd.Parameters["$ad"].Value = k.Ad;
                cmd.Parameters["$g"].Value = (object?)k.GrupAd ?? DBNull.Value;
                cmd.Parameters["$kat"].Value = (object?)k.KategoriAd ?? DBNull.Value;
                cmd.Parameters["$m"].Value = (object?)k.MarkaAd ?? DBNull.Value;
                cmd.Parameters["$h"].Value = (object?)k.HedefKarYuzde ?? DBNull.Value;
                cmd.Parameters["$t"].Value = k.Tartılı ? 1 : 0;
            });

    /// <summary>
    /// <c>iş</c> içindeki, <see cref="IslemBasla"/> üzerinden çalışan tüm
    /// yazma çağrıları tek bir işlemi paylaşır ve tek commit'te yayımlanır.
    /// Zaten bir ortak işlem açıksa yenisi açılmaz.
    /// </summary>
    public void TopluIslem(Action iş)
    {
        // A nested call runs its work in the outer transaction. Its writes stand or fall with the
        // outer commit.
        if (_ortakTx is not null)
        {
            // Zaten bir işlem içindeyiz (üst-üste çağrı) — yenisini açma,
            // mevcutu paylaş; commit yalnız dıştaki TopluIslem'in
            // sorumluluğu.
            iş();
            return;
        }

        // `using` guarantees disposal. If `iş` throws, the transaction is disposed without a
        // commit and its writes roll back.
        using var tx = _baglanti.BeginTransaction();
        // Publishing the transaction here is what makes methods that call `IslemBasla`, and
        // `MetaAnahtarYaz`, join it. `TopluYaz` and `MetaYaz` open their own transactions, and
        // Microsoft.Data.Sqlite rejects a nested `BeginTransaction`, so they must not be called
        // inside `iş`.
        _ortakTx = tx;
        try
        {
            iş();
            // The one commit that publishes everything `iş` wrote.
            tx.Commit();
        }
        finally
        {
            // Cleared on both success and failure, so later calls open their own transaction and
            // do not reuse a disposed one.
            _ortakTx = null;
        }
    }

    /// <summary>
    /// Ortak işlem varsa onu (sahibi olmadan), yoksa yeni bir işlemi
    /// (sahibi olarak) döndürür.
    /// </summary>
    private (SqliteTransaction Tx, bool KendiSahibi) IslemBasla()
    {
        // Reads the field once, so the null check and the returned value refer to the same
        // transaction.
        var paylasilan = _ortakTx;
        // The flag tells callers whether they must commit and dispose the transaction themselves.
        return paylasilan is not null ? (paylasilan, false) : (_baglanti.BeginTransaction(), true);
    }

    /// <summary>
    /// Tabloyu silmeden, hazırlanmış tek bir komutla kayıtları tek tek
    /// yazar (UPSERT). İşlem <see cref="IslemBasla"/> ile alınır.
    /// </summary>
    private void TekKomutYaz<T>(
        string ekleSql,
        IEnumerable<T> kayitlar,
        Action<SqliteCommand> parametreleriTanimla,
        Action<SqliteCommand, T> degerleriYaz)
    {
        // Used by the upsert methods, so they work both alone and inside `TopluIslem`.
        var (tx, kendiSahibi) = IslemBasla();
        // Microsoft.Data.Sqlite rolls back a transaction disposed without a commit, so an
        // exception inside the loop undoes this call's rows when it owns the transaction.
        using var _ = kendiSahibi ? tx : null; // yalnız kendi açtığımız işlem dispose edilir

        using var cmd = _baglanti.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command whose transaction differs from the
        // connection's pending one. That is why every command in the class is tied to `tx` or
        // `_ortakTx`.
        cmd.Transaction = tx;
        cmd.CommandText = ekleSql;
        parametreleriTanimla(cmd);
        // Parameters must already be declared by `parametreleriTanimla` before `Prepare` is
        // called.
        cmd.Prepare();

        foreach (var k in kayitlar)
        {
            degerleriYaz(cmd, k);
            // One execution per record. An empty sequence writes nothing, and an owned transaction
            // then commits an empty change.
            cmd.ExecuteNonQuery();
        }

        // A shared transaction is left open here; the outer `TopluIslem` commits it.
        if (kendiSahibi) tx.Commit();
    }

    /// <summary>
    /// <c>meta</c> tablosuna tek bir anahtar yazar; ortak işlem açıksa onu
    /// kullanır.
    /// </summary>
    public void MetaAnahtarYaz(string anahtar, string deger)
    {
        using var cmd = _baglanti.CreateCommand();
        // Set to the shared transaction so the command is accepted while `TopluIslem` holds one
        // open. Outside it, the field is null and the statement autocommits on its own.
        cmd.Transaction = _ortakTx;
        cmd.CommandText = """
            INSERT INTO meta (anahtar, deger) VALUES ($k, $v)
            ON CONFLICT(anahtar) DO UPDATE SET deger = excluded.deger;
            """;
        cmd.Parameters.AddWithValue("$k", anahtar);
        cmd.Parameters.AddWithValue("$v", deger);
        cmd.ExecuteNonQuery();
    }

    public string? MetaAnahtarOku(string anahtar)
    {
        using var cmd = _baglanti.CreateCommand();
        cmd.CommandText = "SELECT deger FROM meta WHERE anahtar = $k LIMIT 1";
        cmd.Parameters.AddWithValue("$k", anahtar);
        using var r = cmd.ExecuteReader();
        // Returns null when the key is missing. The `IsDBNull` guard also covers a NULL value,
        // which the NOT NULL column should not hold.
        return r.Read() && !r.IsDBNull(0) ? r.GetString(0) : null;
    }

    /// <summary>
    /// Returns one id plus hash pair per sale dated inside the inclusive day range, in whatever
    /// order SQLite returns them; the query has no ORDER BY.
    /// </summary>
    public IReadOnlyList<SatisParmakIzi> SatisParmakIzleri(DateTime başlangıç, DateTime bitiş)
    {
        using var cmd = _baglanti.CreateCommand();
        // $bit: bitiş gününün ertesi gün 00:00'ı (üst sınır hariç).
        cmd.CommandText = """
            SELECT id, magaza_id, tarih, tutar_haric, tutar_dahil
            FROM satis
            WHERE tarih >= $bas AND tarih < $bit
            """;
        // The lower bound is used as given, time of day included. The upper bound goes through
        // `BitisUstSinir`: for `bitiş` 2024-03-31 it becomes 2024-04-01T00:00:00.0000000.
        cmd.Parameters.AddWithValue("$bas", TarihYaz(başlangıç));
        cmd.Parameters.AddWithValue("$bit", TarihYaz(BitisUstSinir(bitiş)));

        using var r = cmd.ExecuteReader();
        var sonuc = new List<SatisParmakIzi>();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            var magazaId = r.GetInt32(1);
            // The stored string is turned back into a `DateTime` so the hash input has the same
            // type as in-memory values.
            var tarih = TarihOku(r.GetString(2));
            var tutarHaric = r.GetDecimal(3);
            var tutarDahil = r.GetDecimal(4);
            // The values are passed straight to `ParmakIziHash.Hesapla`. Only the date, store and
            // the two amounts go in; the cashier and document type do not.
            sonuc.Add(new SatisParmakIzi(id, ParmakIziHash.Hesapla(tarih, magazaId, tutarHaric, tutarDahil)));
        }
        return sonuc;
    }

    public void SatislariSil(IReadOnlyCollection<long> idler)
    {
        // Empty input returns without opening a transaction.
        if (idler.Count == 0) return;

        var (tx, kendiSahibi) = IslemBasla();
        using var _ = kendiSahibi ? tx : null;

        foreach (var chunk in idler.Chunk(500))
        {
            // The same placeholder list is reused by both deletes in the chunk, since they bind
            // the same ids.
            var ph = string.Join(",", chunk.Select((_, i) => $"$x{i}"));

            using (var c = _baglanti.CreateCommand())
            {
                c.Transaction = tx;
                // Lines go first, then the headers, so there is never a committed state with lines
                // left behind under a deleted sale. The summary tables keep their old figures
                // until `OzetleriHesapla` runs.
                c.CommandText = $"DELETE FROM satis_satiri WHERE satis_id IN ({ph})";
                for (var i = 0; i < chunk.Length; i++)
                    c.Parameters.AddWithValue($"$x{i}", chunk[i]);
                c.ExecuteNonQuery();
            }
            using (var c = _baglanti.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = $"DELETE FROM satis WHERE id IN ({ph})";
                for (var i = 0; i < chunk.Length; i++)
                    c.Parameters.AddWithValue($"$x{i}", chunk[i]);
                c.ExecuteNonQuery();
            }
        }

        // Commits only an owned transaction; a shared one is committed by `TopluIslem`.
        if (kendiSahibi) tx.Commit();
    }

    /// <summary>
    /// Truncate-and-Load: kendi işleminde önce <paramref name="temizleSql"/>
    /// ile tabloyu boşaltır, sonra hazırlanmış tek komutla kayıtları yazar.
    /// </summary>
    private void TopluYaz<T>(
        string temizleSql,
        string ekleSql,
        IEnumerable<T> kayitlar,
        Action<SqliteCommand> parametreleriTanimla,
        Action<SqliteCommand, T> degerleriYaz)
    {
        // Always opens its own transaction. Other connections in WAL mode keep seeing the old
        // table until the commit, never an empty one.
        using var tx = _baglanti.BeginTransaction();

        using (var temizle = _baglanti.CreateCommand())
        {
            temizle.Transaction = tx;
            temizle.CommandText = temizleSql;
            // The table is emptied inside the transaction. If enumerating `kayitlar` or an insert
            // throws, disposal rolls back and the old rows survive.
            temizle.ExecuteNonQuery();
        }

        using var cmd = _baglanti.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = ekleSql;
        parametreleriTanimla(cmd);
        // Prepared once after the parameter set is declared; each loop pass only rebinds values.
        cmd.Prepare();

        foreach (var k in kayitlar)
        {
            degerleriYaz(cmd, k);
            cmd.ExecuteNonQuery();
        }

        // Deletion and reload become visible together at this commit.
        tx.Commit();
    }

    // ------------------------------------------------------------------
    // Okuma
    // ------------------------------------------------------------------

    public IReadOnlyList<Magaza> Magazalar()
    {
        using var cmd = _baglanti.CreateCommand();
        // Sorted by id so the result order does not depend on physical row order.
        cmd.CommandText = "SELECT id, ad, magaza_mi FROM magaza ORDER BY id";
        using var r = cmd.ExecuteReader();
        var sonuc = new List<Magaza>();
        while (r.Read())
        {
            sonuc.Add(new Magaza(r.GetInt32(0), r.GetString(1), r.GetInt32(2) != 0));
        }
        return sonuc;
    }

    public IReadOnlyList<Urun> Urunler()
    {
        using var cmd = _baglanti.CreateCommand();
        cmd.CommandText = """
            SELECT id, kod, ad, grup_ad, kategori_ad, marka_ad,
                   hedef_kar_yzd, tartili
            FROM urun ORDER BY id
            """;
        using var r = cmd.ExecuteReader();
        var sonuc = new List<Urun>();
        while (r.Read())
        {
            // `GetDecimal` on these TEXT columns parses the stored text with invariant culture. A
            // NULL optional column becomes null instead of throwing.
            sonuc.Add(new Urun(
                r.GetInt32(0),
                r.GetString(1),
                r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetDecimal(6),
                r.GetInt32(7) != 0));
        }
        return sonuc;
    }

    public IReadOnlyList<Kasiyer> Kasiyerler()
    {
        using var cmd = _baglanti.CreateCommand();
        cmd.CommandText = "SELECT id, ad FROM kasiyer ORDER BY id";
        using var r = cmd.ExecuteReader();
        var sonuc = new List<Kasiyer>();
        while (r.Read())
        {
            sonuc.Add(new Kasiyer(r.GetInt32(0), r.GetString(1)));
        }
        return sonuc;
    }

    public IReadOnlyList<Satis> Satislar(VeriFiltre? filtre = null)
    {
        // With a null filter the WHERE is empty and every sale is returned.
        var (where, parametreler) = FiltreWhere(filtre);
        using var cmd = _baglanti.CreateCommand();
        // Only the WHERE fragment is interpolated, and it contains placeholders only. All values
        // arrive through the parameter list.
        cmd.CommandText = $"""
            SELECT id, magaza_id, tarih, kasiyer_id, belge_tipi,
                   tutar_haric, tutar_dahil
            FROM satis
            {where}
            ORDER BY tarih, id
            """;
        // Each placeholder produced by `FiltreWhere` is bound here. A mismatch between the two
        // would make SQLite reject the command.
        foreach (var (ad, deger) in parametreler)
            cmd.Parameters.AddWithValue(ad, deger);

        using var r = cmd.ExecuteReader();
        var sonuc = new List<Satis>();
        while (r.Read())
        {
            // The column order here must match the SELECT list above: tarih is column 2,
            // kasiyer_id column 3, and so on.
            sonuc.Add(new Satis(
                r.GetInt64(0),
                r.GetInt32(1),
                TarihOku(r.GetString(2)),
                r.IsDBNull(3) ? null : r.GetInt32(3),
                (BelgeTipi)r.GetInt32(4),
                new KdvliTutar(r.GetDecimal(5), r.GetDecimal(6))));
        }
        return sonuc;
    }

    /// <summary>
    /// The order `urun_id`, `tarih`, `rowid_` follows the `ix_ss_urun_tarih` index. Lines of one
    /// product come chronologically, with insertion order breaking ties.
    /// </summary>
    public IReadOnlyList<SatisSatiri> SatisSatirlari(VeriFiltre? filtre = null)
    {
        var (where, parametreler) = FiltreWhere(filtre);
        using var cmd = _baglanti.CreateCommand();
        // `zarar_tutar` is not selected, so this reader builds each `SatisSatiri` from the other
        // twelve columns.
        cmd.CommandText = $"""
            SELECT satis_id, urun_id, magaza_id, tarih, belge_tipi,
                   miktar, birim_fiyat, satir_haric, satir_dahil,
                   birim_maliyet, indirim_tutar, maliyet_kaynagi
            FROM satis_satiri
            {where}
            ORDER BY urun_id, tarih, rowid_
            """;
        foreach (var (ad, deger) in parametreler)
            cmd.Parameters.AddWithValue(ad, deger);

        using var r = cmd.ExecuteReader();
        var sonuc = new List<SatisSatiri>();
        while (r.Read())
        {
            sonuc.Add(new SatisSatiri(
                r.GetInt64(0),
                r.GetInt32(1),
                r.GetInt32(2),
                TarihOku(r.GetString(3)),
                (BelgeTipi)r.GetInt32(4),
                r.GetDecimal(5),
                r.GetDecimal(6),
                new KdvliTutar(r.GetDecimal(7), r.GetDecimal(8)),
                r.GetDecimal(9),
                r.GetDecimal(10),
                (MaliyetKaynak)r.GetInt32(11)));
        }
        return sonuc;
    }

    public IReadOnlyList<AlisKalem> AlisKalemleri(VeriFiltre? filtre = null)
    {
        // `TarihWhere`, not `FiltreWhere`, because `alis_kalem` has no `magaza_id` column. Any
        // store list in the filter is ignored here.
        var (where, parametreler) = TarihWhere(filtre);
        using var cmd = _baglanti.CreateCommand();
        cmd.CommandText = $"""
            SELECT urun_id, tarih, miktar, birim_net_haric, belge_id
            FROM alis_kalem
            {where}
            ORDER BY urun_id, tarih, rowid_
            """;
        foreach (var (ad, deger) in parametreler)
            cmd.Parameters.AddWithValue(ad, deger);

        using var r = cmd.ExecuteReader();
        var sonuc = new List<AlisKalem>();
        while (r.Read())
        {
            // The constructor takes `belge_id` last, although it is selected as column 4 after the
            // amounts.
            sonuc.Add(new AlisKalem(
                r.GetInt32(0),
                TarihOku(r.GetString(1)),
                r.GetDecimal(2),
                r.GetDecimal(3),
                r.GetInt64(4)));
        }
        return sonuc;
    }

    public IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int>? magazaIdleri = null)
    {
        using var cmd = _baglanti.CreateCommand();
        // Null and an empty list behave the same: every store's stock is returned.
        if (magazaIdleri is { Count: > 0 })
        {
            // One placeholder per store id, for example `$m0`, `$m1` for two stores. This IN list
            // is not chunked.
            var ph = string.Join(",", magazaIdleri.Select((_, i) => $"$m{i}"));
            cmd.CommandText = $"""
                SELECT magaza_id, urun_id, miktar
                FROM stok_durum
                WHERE magaza_id IN ({ph})
                ORDER BY magaza_id, urun_id
                """;
            for (var i = 0; i < magazaIdleri.Count; i++)
                cmd.Parameters.AddWithValue($"$m{i}", magazaIdleri[i]);
        }
        else
        {
            cmd.CommandText = """
                SELECT magaza_id, urun_id, miktar
                FROM stok_durum
                ORDER BY magaza_id, urun_id
                """;
        }

        using var r = cmd.ExecuteReader();
        var sonuc = new List<StokDurum>();
        while (r.Read())
        {
            sonuc.Add(new StokDurum(r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
        }
        return sonuc;
    }

    /// <summary>
    /// For a date with `Unspecified` kind the result is, for example,
    /// `2024-03-05T00:00:00.0000000`. The year sits at positions 1–4 and the month at 6–7, which is
    /// what the summary SQL's `substr` calls read. A UTC value additionally ends in Z.
    /// </summary>
    private static string TarihYaz(DateTime t)
        => t.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// `RoundtripKind` restores the kind the value was written with, so a Z suffix comes back as
    /// UTC.
    /// </summary>
    private static DateTime TarihOku(string s)
        => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static (string Where, List<(string, object)> Parametreler) FiltreWhere(VeriFiltre? f)
    {
        // An empty WHERE plus no parameters means the callers interpolate nothing and read the
        // whole table.
        if (f is null) return ("", new List<(string, object)>());

        // The range is half-open: inclusive start, exclusive upper bound taken from
        // `BitisUstSinir`.
        var kosullar = new List<string> { "tarih >= $bas", "tarih <  $bit" };
        var parametreler = new List<(string, object)>
        {
            ("$bas", TarihYaz(f.Başlangıç)),
            ("$bit", TarihYaz(BitisUstSinir(f.Bitiş))),
        };

        if (f.MağazaIdleri is { Count: > 0 })
        {
            // For stores [3, 7] this adds `magaza_id IN ($mg0,$mg1)` with 3 and 7 bound. An empty
            // or null list adds no store condition.
            var ph = string.Join(",", f.MağazaIdleri.Select((_, i) => $"$mg{i}"));
            kosullar.Add($"magaza_id IN ({ph})");
            for (var i = 0; i < f.MağazaIdleri.Count; i++)
                parametreler.Add(($"$mg{i}", f.MağazaIdleri[i]));
        }

        // The conditions are joined with AND, so a row must be in the date range and, when a list
        // is given, in one of the stores.
        return ("WHERE " + string.Join(" AND ", kosullar), parametreler);
    }

    private static (string Where, List<(string, object)> Parametreler) TarihWhere(VeriFiltre? f)
    {
        if (f is null) return ("", new List<(string, object)>());

        var parametreler = new List<(string, object)>
        {
            ("$bas", TarihYaz(f.Başlangıç)),
            ("$bit", TarihYaz(BitisUstSinir(f.Bitiş))),
        };
        // Same date bounds and placeholder names as `FiltreWhere`, without a store condition.
        return ("WHERE tarih >= $bas AND tarih < $bit", parametreler);
    }

    /// <summary>
    /// Bitiş tarihinin ertesi gün 00:00'ını (hariç üst sınır) döndürür.
    /// </summary>
    private static DateTime BitisUstSinir(DateTime bitis)
    {
        // `Date` keeps the value's kind. For `bitis` 2024-03-31T15:30 this gives 2024-04-01T00:00,
        // so the entire last day falls under the exclusive bound.
        var ertesiGun = bitis.Date.AddDays(1);
        return ertesiGun > bitis ? ertesiGun : bitis;
    }

    // ------------------------------------------------------------------
    // Özet tabloları
    // ------------------------------------------------------------------

    /// <summary>
    /// <c>ozet_magaza_ay</c>, <c>ozet_urun_magaza_ay</c> ve
    /// <c>ozet_urun_ay</c> tablolarını boşaltıp detay tablolardan SQL
    /// <c>GROUP BY</c> ile yeniden üretir.
    /// </summary>
    public void OzetleriHesapla()
    {
        // Joins `TopluIslem` when one is active, so summaries can be rebuilt atomically with the
        // delta writes that feed them.
        var (tx, kendiSahibi) = IslemBasla();

        // Each statement runs as its own command on the captured `tx`.
        void Yur(string sql)
        {
            using var c = _baglanti.CreateCommand();
            c.Transaction = tx;
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        // Declared after `Yur` but before the first statement runs, so any failure below disposes
        // an owned transaction and rolls back.
        using var _ = kendiSahibi ? tx : null;

        // Summaries are fully rebuilt, never patched, so their cost grows with the size of the
        // detail tables rather than the size of the delta.
        Yur("DELETE FROM ozet_magaza_ay;");
        Yur("DELETE FROM ozet_urun_magaza_ay;");
        Yur("DELETE FROM ozet_urun_ay;");

        // Groups sales lines by store and by the year and month sliced from the date string:
        // "2024-03-05T…" gives 2024 and 3. Document type 0 feeds the sale columns; type 1 feeds
        // the return columns as absolute values, so miktar "-1" on a return adds 1. The text
        // columns are cast to REAL, so sums are doubles. COALESCE turns a group with no matching
        // lines into 0 instead of NULL. A store/month with no lines at all gets no row.
        Yur("""
            INSERT INTO ozet_magaza_ay (
                magaza_id, yil, ay,
                satis_adet, satis_haric, satis_dahil,
                iade_adet,  iade_haric,  iade_dahil,
                iskonto_haric, zarar_haric, zararli_satir,
                maliyetsiz_satir, satis_belge_sayisi)
            SELECT
                ss.magaza_id,
                CAST(substr(ss.tarih,1,4) AS INTEGER) AS yil,
                CAST(substr(ss.tarih,6,2) AS INTEGER) AS ay,
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.miktar AS REAL) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.satir_haric AS REAL) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.satir_dahil AS REAL) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=1
                                  THEN ABS(CAST(ss.miktar AS REAL)) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=1
                                  THEN ABS(CAST(ss.satir_haric AS REAL)) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=1
                                  THEN ABS(CAST(ss.satir_dahil AS REAL)) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.indirim_tutar AS REAL) END), 0),
                -- zarar_haric + zararli_satir: ingestion'da SatisSatiri.ZararTutar
                -- DECIMAL ile hesaplanıp yazıldı; burada yalnız TOPLANIR/SAYILIR.
                -- SQLite'ta double çarpım/kıyas YOK → canlı (OzetHesap) ile aynı.
                COALESCE(SUM(CAST(ss.zarar_tutar AS REAL)), 0),
                SUM(CASE WHEN CAST(ss.zarar_tutar AS REAL) > 0 THEN 1 ELSE 0 END),
                SUM(CASE WHEN ss.belge_tipi=0
                              AND ss.maliyet_kaynagi NOT IN (0,2)
                         THEN 1 ELSE 0 END),
                (SELECT COUNT(*) FROM satis s
                  WHERE s.magaza_id = ss.magaza_id
                    AND s.belge_tipi = 0
                    AND CAST(substr(s.tarih,1,4) AS INTEGER)
                        = CAST(substr(ss.tarih,1,4) AS INTEGER)
                    AND CAST(substr(s.tarih,6,2) AS INTEGER)
                        = CAST(substr(ss.tarih,6,2) AS INTEGER))
            FROM satis_satiri ss
            GROUP BY ss.magaza_id, yil, ay
            """);

        // Same year/month slicing per product and store. `maliyet_haric` sums `birim_maliyet ×
        // miktar` only over sale lines whose cost source is 0 or 2. `tum_maliyet_guvenilir` is 1
        // only when no sale line has another source. Example: three sale lines, one with source 1,
        // give a flag of 0 and a cost from the other two. A group with only returns gets flag 1.
        Yur("""
            INSERT INTO ozet_urun_magaza_ay (
                urun_id, magaza_id, yil, ay,
                satis_adet, satis_haric, satis_dahil,
                iade_adet,  iade_haric,  iade_dahil,
                maliyet_haric, tum_maliyet_guvenilir, iskonto_haric)
            SELECT
                ss.urun_id, ss.magaza_id,
                CAST(substr(ss.tarih,1,4) AS INTEGER),
                CAST(substr(ss.tarih,6,2) AS INTEGER),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.miktar AS REAL) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.satir_haric AS REAL) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.satir_dahil AS REAL) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=1
                                  THEN ABS(CAST(ss.miktar AS REAL)) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=1
                                  THEN ABS(CAST(ss.satir_haric AS REAL)) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=1
                                  THEN ABS(CAST(ss.satir_dahil AS REAL)) END), 0),
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                       AND ss.maliyet_kaynagi IN (0,2)
                                  THEN CAST(ss.birim_maliyet AS REAL)
                                       * CAST(ss.miktar AS REAL) END), 0),
                CASE WHEN SUM(CASE WHEN ss.belge_tipi=0
                                        AND ss.maliyet_kaynagi NOT IN (0,2)
                                   THEN 1 ELSE 0 END) = 0 THEN 1 ELSE 0 END,
                COALESCE(SUM(CASE WHEN ss.belge_tipi=0
                                  THEN CAST(ss.indirim_tutar AS REAL) END), 0)
            FROM satis_satiri ss
            GROUP BY ss.urun_id, ss.magaza_id,
                     CAST(substr(ss.tarih,1,4) AS INTEGER),
                     CAST(substr(ss.tarih,6,2) AS INTEGER)
            """);

        // UNION ALL stacks sale lines (type 0 only) and every purchase line, each branch padding
        // the other's columns with 0, so the outer GROUP BY needs no COALESCE. A product bought
        // but not sold in a month still gets a row with zero sales. Purchase value is quantity ×
        // unit net price, so 4 units at 2.5 add 10 to `alis_net_haric`.
        Yur("""
            INSERT INTO ozet_urun_ay (
                urun_id, yil, ay,
                satis_adet, satis_haric, satis_dahil,
                alis_adet, alis_net_haric)
            SELECT urun_id, yil, ay,
                   SUM(s_adet), SUM(s_haric), SUM(s_dahil),
                   SUM(a_adet), SUM(a_net)
            FROM (
                -- Yalnız satış (iade tek başına "ürün-ay aktivitesi" sayılmaz;
                -- LINQ tarafı OzetHesap.UrunAyOzeti ile birebir aynı kural).
                SELECT
                    ss.urun_id,
                    CAST(substr(ss.tarih,1,4) AS INTEGER) AS yil,
                    CAST(substr(ss.tarih,6,2) AS INTEGER) AS ay,
                    CAST(ss.miktar AS REAL) AS s_adet,
                    CAST(ss.satir_haric AS REAL) AS s_haric,
                    CAST(ss.satir_dahil AS REAL) AS s_dahil,
                    0 AS a_adet, 0 AS a_net
                FROM satis_satiri ss
                WHERE ss.belge_tipi = 0
                UNION ALL
                SELECT
                    ak.urun_id,
                    CAST(substr(ak.tarih,1,4) AS INTEGER) AS yil,
                    CAST(substr(ak.tarih,6,2) AS INTEGER) AS ay,
                    0, 0, 0,
                    CAST(ak.miktar AS REAL) AS a_adet,
                    CAST(ak.miktar AS REAL)
                        * CAST(ak.birim_net_haric AS REAL) AS a_net
                FROM alis_kalem ak
            )
            GROUP BY urun_id, yil, ay
            """);

        // A shared transaction is committed by `TopluIslem`. Until then readers keep seeing the
        // previous summaries.
        if (kendiSahibi) tx.Commit();
    }

    public IReadOnlyList<MagazaAyOzet> OzetMagazaAyi(VeriFiltre f)
    {
        using var cmd = _baglanti.CreateCommand();
        // Months are compared as the number yil×100+ay, which sorts correctly across year
        // boundaries: 202411 < 202502.
        var kosullar = new List<string> { "(yil*100+ay) >= $bas", "(yil*100+ay) <= $bit" };
        // Only the year and month of the filter dates count. 2024-11-15 to 2025-02-10 selects the
        // whole months from 202411 through 202502.
        cmd.Parameters.AddWithValue("$bas", f.Başlangıç.Year * 100 + f.Başlangıç.Month);
        cmd.Parameters.AddWithValue("$bit", f.Bitiş.Year * 100 + f.Bitiş.Month);

        // Null or empty store list: every store is returned. Otherwise `$m0`, `$m1`, …
        // placeholders are bound one per store.
        if (f.MağazaIdleri is { Count: > 0 })
        {
            var ph = string.Join(",", f.MağazaIdleri.Select((_, i) => $"$m{i}"));
            kosullar.Add($"magaza_id IN ({ph})");
            for (var i = 0; i < f.MağazaIdleri.Count; i++)
                cmd.Parameters.AddWithValue($"$m{i}", f.MağazaIdleri[i]);
        }

        var where = string.Join(" AND ", kosullar);
        cmd.CommandText = $"""
            SELECT magaza_id, yil, ay,
                   satis_adet, satis_haric, satis_dahil,
                   iade_adet,  iade_haric,  iade_dahil,
                   iskonto_haric, zarar_haric, zararli_satir,
                   maliyetsiz_satir, satis_belge_sayisi
            FROM ozet_magaza_ay
            WHERE {where}
            ORDER BY yil, ay, magaza_id
            """;

        using var r = cmd.ExecuteReader();
        var sonuc = new List<MagazaAyOzet>();
        while (r.Read())
        {
            // The positional reads follow the SELECT list. The summary figures were written as
            // doubles by `OzetleriHesapla` and are read here as decimals. The belge count is read
            // as 64-bit.
            sonuc.Add(new MagazaAyOzet(
                r.GetInt32(0),
                r.GetInt32(1),
                r.GetInt32(2),
                r.GetDecimal(3),
                new KdvliTutar(r.GetDecimal(4), r.GetDecimal(5)),
                r.GetDecimal(6),
                new KdvliTutar(r.GetDecimal(7), r.GetDecimal(8)),
                r.GetDecimal(9),
                r.GetDecimal(10),
                r.GetInt32(11),
                r.GetInt32(12),
                r.GetInt64(13)));
        }
        return sonuc;
    }

    public IReadOnlyList<UrunMagazaAyOzet> OzetUrunMagazaAyi(VeriFiltre f)
    {
        using var cmd = _baglanti.CreateCommand();
        // Same whole-month rule as `OzetMagazaAyi`; days inside the start and end months are
        // ignored.
        var kosullar = new List<string> { "(yil*100+ay) >= $bas", "(yil*100+ay) <= $bit" };
        cmd.Parameters.AddWithValue("$bas", f.Başlangıç.Year * 100 + f.Başlangıç.Month);
        cmd.Parameters.AddWithValue("$bit", f.Bitiş.Year * 100 + f.Bitiş.Month);

        if (f.MağazaIdleri is { Count: > 0 })
        {
            var ph = string.Join(",", f.MağazaIdleri.Select((_, i) => $"$m{i}"));
            kosullar.Add($"magaza_id IN ({ph})");
            for (var i = 0; i < f.MağazaIdleri.Count; i++)
                cmd.Parameters.AddWithValue($"$m{i}", f.MağazaIdleri[i]);
        }

        var where = string.Join(" AND ", kosullar);
        cmd.CommandText = $"""
            SELECT urun_id, magaza_id, yil, ay,
                   satis_adet, satis_haric, satis_dahil,
                   iade_adet,  iade_haric,  iade_dahil,
                   maliyet_haric, tum_maliyet_guvenilir, iskonto_haric
            FROM ozet_urun_magaza_ay
            WHERE {where}
            ORDER BY yil, ay, urun_id, magaza_id
            """;

        using var r = cmd.ExecuteReader();
        var sonuc = new List<UrunMagazaAyOzet>();
        while (r.Read())
        {
            sonuc.Add(new UrunMagazaAyOzet(
                r.GetInt32(0),
                r.GetInt32(1),
                r.GetInt32(2),
                r.GetInt32(3),
                r.GetDecimal(4),
                new KdvliTutar(r.GetDecimal(5), r.GetDecimal(6)),
                r.GetDecimal(7),
                new KdvliTutar(r.GetDecimal(8), r.GetDecimal(9)),
                r.GetDecimal(10),
                r.GetInt32(11) != 0,
                r.GetDecimal(12)));
        }
        return sonuc;
    }

    /// <summary>
    /// `ozet_urun_ay` has no store column, so only the month range of `f` is applied and its store
    /// list is ignored.
    /// </summary>
    public IReadOnlyList<UrunAyOzet> OzetUrunAyi(VeriFiltre f)
    {
        using var cmd = _baglanti.CreateCommand();
        cmd.CommandText = """
            SELECT urun_id, yil, ay,
                   satis_adet, satis_haric, satis_dahil,
                   alis_adet, alis_net_haric
            FROM ozet_urun_ay
            WHERE (yil*100+ay) >= $bas AND (yil*100+ay) <= $bit
            ORDER BY yil, ay, urun_id
            """;
        cmd.Parameters.AddWithValue("$bas", f.Başlangıç.Year * 100 + f.Başlangıç.Month);
        cmd.Parameters.AddWithValue("$bit", f.Bitiş.Year * 100 + f.Bitiş.Month);

        using var r = cmd.ExecuteReader();
        var sonuc = new List<UrunAyOzet>();
        while (r.Read())
        {
            sonuc.Add(new UrunAyOzet(
                r.GetInt32(0),
                r.GetInt32(1),
                r.GetInt32(2),
                r.GetDecimal(3),
                new KdvliTutar(r.GetDecimal(4), r.GetDecimal(5)),
                r.GetDecimal(6),
                r.GetDecimal(7)));
        }
        return sonuc;
    }

    /// <summary>
    /// Closes the single connection. Methods called after this fail, because every one of them
    /// creates commands on it.
    /// </summary>
    public void Dispose() => _baglanti.Dispose();
}
