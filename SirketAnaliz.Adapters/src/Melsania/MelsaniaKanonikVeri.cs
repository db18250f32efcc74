/*
 * Reads an invoice-centred SQL Server schema through Dapper and maps its rows into the canonical
 * sales, purchase, stock, product, store and cashier types of IKanonikVeri. Each method that runs
 * a query opens its own connection through Bağlan. In yearly-database mode, Bağlan picks the
 * database named for the filter's start year. Most filter-based queries share the date,
 * movement-type and store WHERE clause built by Süz. SatışSatırları loads purchase lots and sale
 * or return lines from the start of the year and passes them to FifoMaliyetMotoru, along with a
 * unit-column probe result that is measured once and cached per instance. The monthly summary
 * methods hand this instance to OzetHesap.
 */
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;
using SirketAnaliz.Adapters.Baglanti;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Adapters.Melsania;

public sealed class MelsaniaKanonikVeri : IKanonikVeri
{
    private readonly SqlBaglantiBilgi _bilgi;
    /// <summary>
    /// True only when the strategy string is exactly "yillik_veritabani", compared
    /// case-sensitively; any other value uses the single database from the connection info.
    /// </summary>
    private readonly bool _yıllıkDb;
    /// <summary>
    /// Database-name template in which {YIL} is replaced by a four-digit year; a blank setting
    /// falls back to "MELSANIA{YIL}".
    /// </summary>
    private readonly string _yılKalıbı;

    /// <summary>
    /// Cached schema probe result, shared by every call on this instance once BirimProbe has filled
    /// it.
    /// </summary>
    private BirimProbeSonuc? _birim;
    private readonly object _birimKilit = new();

    public MelsaniaKanonikVeri(SqlBaglantiBilgi bilgi, string yılStratejisi, string yılDbKalıbı)
    {
        _bilgi = bilgi;
        _yıllıkDb = yılStratejisi == "yillik_veritabani";
        _yılKalıbı = string.IsNullOrWhiteSpace(yılDbKalıbı) ? "MELSANIA{YIL}" : yılDbKalıbı;
    }

    // Yıllık-DB modunda filtrenin başlangıç yılına ait veritabanını aç;
    // aksi halde bağlantı bilgisindeki veritabanı kullanılır.
    private SqlConnection Bağlan(VeriFiltre? f = null)
    {
        string? db = null;
        if (_yıllıkDb && f is not null)
            db = _yılKalıbı.Replace("{YIL}", f.Başlangıç.Year.ToString());
        return SqlBaglanti.KurIptalli(_bilgi, db);
    }

    public IReadOnlyList<int> MevcutYıllar()
    {
        if (_yıllıkDb) return YıllıkDbModundaYılları();
        using var c = Bağlan();
        // Newest year first; invoices with a null date add no year.
        return c.Query<int>("SELECT DISTINCT YEAR(BELGETARIHI) FROM TBL_FATURA_MAIN WHERE BELGETARIHI IS NOT NULL ORDER BY 1 DESC", commandTimeout: 60).ToList();
    }

    /// Yıllık-DB modunda sunucudaki veritabanı adlarından yıl kalıbına uyan
    /// yıllar, yeniden eskiye sıralı.
    private IReadOnlyList<int> YıllıkDbModundaYılları()
    {
        // Copies the connection info with the database switched to master, because the database
        // list is read from sys.databases.
        var master = _bilgi with { Veritabani = "master" };
        using var c = SqlBaglanti.KurIptalli(master);
        var adlar = c.Query<string>("SELECT name FROM sys.databases WHERE name IS NOT NULL", commandTimeout: 30).ToList();
        // The pattern is escaped literally, and only {YIL} becomes a four-digit capture. Example:
        // "MELSANIA{YIL}" matches "melsania2023" case-insensitively.
        var kalıp = new Regex("^" + Regex.Escape(_yılKalıbı).Replace(@"\{YIL}", @"(\d{4})") + "$", RegexOptions.IgnoreCase);
        // The reversed comparer keeps the set newest first, and a year that matches twice is
        // stored once.
        var yıllar = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        foreach (var ad in adlar)
        {
            var e = kalıp.Match(ad);
            // Group 1 is the four-digit {YIL} capture; names that do not match the template are
            // ignored.
            if (e.Success && int.TryParse(e.Groups[1].Value, out var y)) yıllar.Add(y);
        }
        return yıllar.ToList();
    }

    public IReadOnlyList<Magaza> Mağazalar()
    {
        using var c = Bağlan();
        return c.Query<(int ID, string? DEPOADI, string? DEPOTIPI)>("SELECT ID, DEPOADI, DEPOTIPI FROM TBL_DEPO_MAIN ORDER BY ID")
            .Select(r => new Magaza(r.ID, r.DEPOADI ?? $"Depo {r.ID}", string.Equals(r.DEPOTIPI, "M", StringComparison.OrdinalIgnoreCase))).ToList();
    }

    public IReadOnlyList<Kasiyer> Kasiyerler()
    {
        using var c = Bağlan();
        return c.Query<(int ID, string? USERCODE, string? DESCRIPTION)>("SELECT ID, USERCODE, DESCRIPTION FROM TBL_USER_MAIN ORDER BY ID")
            .Select(r => new Kasiyer(r.ID, string.IsNullOrWhiteSpace(r.DESCRIPTION) ? (r.USERCODE ?? $"#{r.ID}") : r.DESCRIPTION!)).ToList();
    }

    // ---- FIFO maliyet çekirdeği girdileri -------------------------------------
    // Alış partileri: YALNIZ satın alma hareket tipleri; tutar KDV hariç net
    // (TOPLAMTUTAR − KDVTUTARI). Birim çarpanı her satırda uygulanır.

    public IReadOnlyList<SatisSatiri> SatışSatırları(VeriFiltre filtre)
    {
        // Rows are read from 1 January of the start year rather than from Başlangıç, so sales
        // earlier in that year still draw from the purchase lots before the reporting period
        // begins.
        var yilBaş = new DateTime(filtre.Başlangıç.Year, 1, 1);
        // FIFO kuyruğu yıl başından kurulur; periyot sonu gün sonuna yuvarlanır.
        var periyotBit = filtre.Bitiş.Date.AddDays(1) > filtre.Bitiş ? filtre.Bitiş.Date.AddDays(1) : filtre.Bitiş;

        using var c = Bağlan(filtre);
        var p = BirimProbe(c);
        // If the probe found no multiplier column, a constant decimal 1 is selected under the same
        // alias, so both queries keep the same column set.
        var carpan = p.BirimCarpanKolonVar ? "d.BIRIMCARPAN" : "CAST(1 AS decimal(18,4))";
        // Only the two column names KALEMNO and ID are ever appended as the final sort key; any
        // other probe value adds no tiebreak.
        var yanTie = p.SiraTiebreakKolon is "KALEMNO" or "ID" ? ", d." + p.SiraTiebreakKolon : "";
        var alisSql = "SELECT d.STOKID, m.BELGETARIHI,\r\n" +
            "       d.MIKTAR, (d.TOPLAMTUTAR - d.KDVTUTARI) AS Net,\r\n" +
            "       " + carpan + " AS BIRIMCARPAN\r\n" +
            "FROM TBL_FATURA_DETAY d\r\nJOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID\r\n" +
            "WHERE m.HAREKETTIPID IN @alis\r\n" +
            "  AND m.BELGETARIHI >= @fbas AND m.BELGETARIHI < @pbit\r\n" +
            "  AND d.MIKTAR > 0 AND (d.TOPLAMTUTAR - d.KDVTUTARI) > 0\r\n" +
            "ORDER BY d.STOKID, m.BELGETARIHI, m.ID" + yanTie;
        // Purchase lots exclude rows with zero or negative quantity or net amount, and AlisEşle
        // then drops rows without a stock id or date.
        var alislar = c.Query<AlisHam>(alisSql, new { alis = HareketTipi.Alış, fbas = yilBaş, pbit = periyotBit }, commandTimeout: 180)
            .Select(a => AlisEşle(a.STOKID, a.BELGETARIHI, a.MIKTAR, a.Net, a.BIRIMCARPAN))
            .Where(a => a is not null).Select(a => a!.Value).ToList();

        var satislarSql = "SELECT m.ID, d.STOKID, m.DEPOID, m.BELGETARIHI, m.HAREKETTIPID,\r\n" +
            "       d.MIKTAR, d.BIRIMFIYATI, d.TOPLAMTUTAR, d.KDVTUTARI,\r\n" +
            "       d.INDIRIMTUTARI, " + carpan + " AS BIRIMCARPAN\r\n" +
            "FROM TBL_FATURA_DETAY d\r\nJOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID\r\n" +
            "WHERE m.HAREKETTIPID IN @htip\r\n" +
            "  AND m.BELGETARIHI >= @fbas AND m.BELGETARIHI < @pbit\r\n" +
            "ORDER BY d.STOKID, m.BELGETARIHI, m.ID" + yanTie;
        // Sale and return lines are not filtered by quantity, and SatirEşle drops rows lacking
        // stock id, date or movement type.
        var satislarHam = c.Query<SatirHam>(satislarSql, new { htip = HareketTipi.SatışVeİade, fbas = yilBaş, pbit = periyotBit }, commandTimeout: 180)
            .Select(h => SatirEşle(h.ID, h.STOKID, h.DEPOID, h.BELGETARIHI, h.HAREKETTIPID, h.MIKTAR, h.BIRIMFIYATI, h.TOPLAMTUTAR, h.KDVTUTARI, h.INDIRIMTUTARI, h.BIRIMCARPAN))
            .Where(h => h is not null).Select(h => h!).ToList();

        var magazalar = filtre.MağazaIdleri;
        // The predicate passed here tests for rows inside [Başlangıç, periyotBit) and in the
        // chosen stores; a null or empty store list accepts every store.
        return FifoMaliyetMotoru.Hesapla(alislar, satislarHam, p,
            s => s.Tarih >= filtre.Başlangıç && s.Tarih < periyotBit
                 && (magazalar is null || magazalar.Count == 0 || magazalar.Contains(s.MağazaId)));
    }

    // Eşzamanlı çağrılar çift probe yapmasın diye sonuç tek seferde kilitle kurulur.
    private BirimProbeSonuc BirimProbe(SqlConnection c)
    {
        // The unlocked fast path returns the cached result; the lock with ??= makes sure only the
        // first caller runs MelsaniaBirimProbe.Ölç.
        if (_birim is not null) return _birim;
        lock (_birimKilit) return _birim ??= MelsaniaBirimProbe.Ölç(c);
    }

    /// Alış partisi ham satırı (FIFO kuyruğu için).
    private sealed class AlisHam
    {
        public int? STOKID { get; set; }
        public DateTime? BELGETARIHI { get; set; }
        public decimal? MIKTAR { get; set; }
        public decimal? Net { get; set; }
        public decimal? BIRIMCARPAN { get; set; }
    }

    /// <summary>
    /// Maps a raw purchase row to a lot. A null quantity or net becomes 0, and a missing or
    /// non-positive multiplier becomes 1, so 0 gives 1 while 12 stays 12.
    /// </summary>
    internal static AlisPartisi? AlisEşle(int? stokId, DateTime? tarih, decimal? miktar, decimal? net, decimal? carpan)
    {
        if (stokId is null || tarih is null) return null;
        return new AlisPartisi(stokId.Value, tarih.Value, miktar ?? 0, net ?? 0,
            carpan is > 0 ? carpan.Value : 1m);
    }

    /// Satış/iade SATIR girdisi (FIFO maliyetletme; iadeler de burada — bkz. FifoMaliyetMotoru).
    private sealed class SatirHam
    {
        public int ID { get; set; }
        public int? STOKID { get; set; }
        public int? DEPOID { get; set; }
        public DateTime? BELGETARIHI { get; set; }
        public int? HAREKETTIPID { get; set; }
        public decimal? MIKTAR { get; set; }
        public decimal? BIRIMFIYATI { get; set; }
        public decimal? TOPLAMTUTAR { get; set; }
        public decimal? KDVTUTARI { get; set; }
        public decimal? INDIRIMTUTARI { get; set; }
        public decimal? BIRIMCARPAN { get; set; }
    }

    /// Saf eşleme: null alanlı satır → null (sessizce atlanır).
    internal static FifoGirdiSatis? SatirEşle(
        int id, int? stokId, int? depoId, DateTime? tarih, int? hareketTip,
        decimal? miktar, decimal? birimFiyat, decimal? toplam, decimal? kdv, decimal? indirim, decimal? carpan)
    {
        // A missing store id becomes 0 instead of dropping the row, while missing money and
        // quantity fields become 0 and the multiplier follows the same ≤0→1 rule as AlisEşle.
        if (stokId is null || tarih is null || hareketTip is null) return null;
        return new FifoGirdiSatis
        {
            BelgeId = id,
            UrunId = stokId.Value,
            DepoId = depoId ?? 0,
            Tarih = tarih.Value,
            HareketTipId = hareketTip.Value,
            Miktar = miktar ?? 0m,
            BirimFiyat = birimFiyat ?? 0m,
            ToplamTutar = toplam ?? 0m,
            KdvTutari = kdv ?? 0m,
            IndirimTutari = indirim ?? 0m,
            BirimCarpan = carpan is > 0 ? carpan.Value : 1m,
        };
    }

    public IReadOnlyList<AlisKalem> AlışKalemleri(VeriFiltre filtre)
    {
        // Süz supplies only date and store conditions here; the purchase movement types are
        // appended below in place of the sales types.
        var (w, p) = Süz(filtre, "m", hareketTipKolon: false);
        var sql = "SELECT m.ID AS BelgeId, d.STOKID, m.BELGETARIHI, d.MIKTAR,\r\n" +
            "       (d.TOPLAMTUTAR - d.KDVTUTARI) AS Net\r\n" +
            "FROM TBL_FATURA_DETAY d\r\nJOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID\r\n" + w +
            " AND m.HAREKETTIPID IN @alis\r\n  AND d.STOKID IS NOT NULL\r\n  AND d.MIKTAR > 0" +
            " AND (d.TOPLAMTUTAR - d.KDVTUTARI) > 0\r\n" +
            "ORDER BY d.STOKID, m.BELGETARIHI, m.ID";
        p.Add("alis", HareketTipi.Alış);
        using var c = Bağlan(filtre);
        // The unit cost is Net divided by MIKTAR, and the SQL already requires both to be
        // positive; for example, Net 50 over 4 units gives 12.5.
        return c.Query<(long BelgeId, int STOKID, DateTime BELGETARIHI, decimal MIKTAR, decimal Net)>(sql, p, commandTimeout: 180)
            .Select(r => new AlisKalem(r.STOKID, r.BELGETARIHI, r.MIKTAR, r.Net / r.MIKTAR, r.BelgeId)).ToList();
    }

    /// Ürün başına fiyatlı alışlardan miktar ağırlıklı net birim maliyet.
    public IReadOnlyDictionary<int, decimal> UrunMaliyetHaritasi()
    {
        using var c = Bağlan();
        return MaliyetHaritasiÇek(c);
    }

    private static Dictionary<int, decimal> MaliyetHaritasiÇek(SqlConnection c)
    {
        // Covers purchase rows from every date with a positive unit price and quantity, summed per
        // stock, so the result ignores any filter.
        var rows = c.Query<(int STOKID, decimal Net, decimal Mik)>(
            "SELECT d.STOKID,\r\n" +
            "       SUM(d.TOPLAMTUTAR - d.KDVTUTARI) AS Net,\r\n" +
            "       SUM(d.MIKTAR)                    AS Mik\r\n" +
            "FROM TBL_FATURA_DETAY d\r\nJOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID\r\n" +
            "WHERE m.HAREKETTIPID IN @alis\r\n  AND d.BIRIMFIYATI > 0\r\n  AND d.MIKTAR > 0\r\n" +
            "GROUP BY d.STOKID",
            new { alis = HareketTipi.Alış }, commandTimeout: 180);
        var map = new Dictionary<int, decimal>();
        foreach (var r in rows)
            if (r.Mik > 0 && r.Net > 0)
                map[r.STOKID] = Math.Round(r.Net / r.Mik, 4);
        return map;
    }

    public IReadOnlyList<Satis> Satışlar(VeriFiltre filtre)
    {
        // The default hareketTipKolon adds the sales-and-returns movement types to the clause.
        var (w, p) = Süz(filtre, "m");
        // GROSS: TOPLAMTUTAR KDV dahil → ciroya verilmeden önce çıkar.
        var sql = "SELECT m.ID, m.DEPOID, m.BELGETARIHI, m.CREATEUSERID,\r\n" +
            "       m.HAREKETTIPID, m.TOPLAMTUTAR, m.KDVTUTARI\r\n" +
            "FROM TBL_FATURA_MAIN m " + w;
        using var c = Bağlan(filtre);
        // Works at invoice-header level, one Satis per document, with totals taken from the header
        // rather than from detail lines.
        return c.Query<BaslikHam>(sql, p, commandTimeout: 120)
            .Select(h => BaslikEşle(h.ID, h.DEPOID, h.BELGETARIHI, h.CREATEUSERID, h.HAREKETTIPID, h.TOPLAMTUTAR, h.KDVTUTARI))
            .Where(s => s is not null).Select(s => s!).ToList();
    }

    /// Fatura başlığı ham satırı.
    private sealed class BaslikHam
    {
        public int ID { get; set; }
        public int? DEPOID { get; set; }
        public DateTime? BELGETARIHI { get; set; }
        public int? CREATEUSERID { get; set; }
        public int? HAREKETTIPID { get; set; }
        public decimal? TOPLAMTUTAR { get; set; }
        public decimal? KDVTUTARI { get; set; }
    }

    /// Saf eşleme: tarihsiz/hareket tipsiz → null.
    internal static Satis? BaslikEşle(int id, int? depoId, DateTime? tarih, int? kasiyer, int? hareketTip, decimal? toplam, decimal? kdv)
    {
        // A missing store becomes 0 and a null total or VAT becomes 0. A header with total 118 and
        // VAT 18 gives a net of 100 and a gross of 118, and a creator id of 0 or null leaves the
        // cashier unset.
        if (tarih is null || hareketTip is null) return null;
        var brut = toplam ?? 0m;
        var k = kdv ?? 0m;
        return new Satis(id, depoId ?? 0, tarih.Value, kasiyer is null or 0 ? null : kasiyer,
            HareketTipi.Çöz(hareketTip.Value), new KdvliTutar(brut - k, brut));
    }

    public IReadOnlyList<StokHareket> StokHareketleri(VeriFiltre filtre)
    {
        // Uses alias h and no movement-type condition, so every movement type in TBL_STOK_HAREKET
        // within the dates and stores is returned.
        var (w, p) = Süz(filtre, "h", hareketTipKolon: false);
        var sql = "SELECT h.STOKID, h.DEPOID, h.BELGETARIHI, h.HAREKETTIPID,\r\n" +
            "       h.MIKTAR, ht.GIRISCIKIS\r\n" +
            "FROM TBL_STOK_HAREKET h\r\nJOIN TBL_HAREKET_TIP ht ON ht.ID = h.HAREKETTIPID " + w;
        using var c = Bağlan(filtre);
        return c.Query<(int STOKID, int DEPOID, DateTime BELGETARIHI, int HAREKETTIPID, decimal MIKTAR, string? GIRISCIKIS)>(sql, p, commandTimeout: 180)
            .Select(r => new StokHareket(r.STOKID, r.DEPOID, r.BELGETARIHI, HareketTipi.Çöz(r.HAREKETTIPID),
                string.Equals(r.GIRISCIKIS, "G", StringComparison.OrdinalIgnoreCase), r.MIKTAR, 0m)).ToList();
    }

    /// <summary>
    /// Returns every stock with a positive BAKIYE, each with store id 0 and the stock ID as product
    /// id.
    /// </summary>
    public IReadOnlyList<StokDurum> StokDurumu(IReadOnlyList<int> mağazaIdleri) { using var c = Bağlan(); return c.Query<(int STOKID, decimal BAKIYE)>("SELECT ID, BAKIYE FROM TBL_STOK_MAIN WHERE BAKIYE > 0").Select(r => new StokDurum(0, r.STOKID, r.BAKIYE)).ToList(); }

    public Urun? Urun(int id)
    {
        using var c = Bağlan();
        // With no matching ID, FirstOrDefault yields null.
        return c.Query<UrunHam>(UrunSeç + " WHERE s.ID = @id", new { id }).Select(Eşle).FirstOrDefault();
    }

    public IReadOnlyList<Urun> Ürünler()
    {
        using var c = Bağlan();
        return c.Query<UrunHam>(UrunSeç).Select(Eşle).ToList();
    }

    private const string UrunSeç =
        "SELECT s.ID, s.STOKKODU, s.STOKADI, g.GRUPADI, s.KARYUZDE, s.TARTILI\r\n" +
        "FROM TBL_STOK_MAIN s\r\nLEFT JOIN TBL_STOK_GRUP g ON g.ID = s.GRUPID";

    private sealed class UrunHam
    {
        public int ID { get; set; }
        public string? STOKKODU { get; set; }
        public string? STOKADI { get; set; }
        public string? GRUPADI { get; set; }
        public decimal? KARYUZDE { get; set; }
        public string? TARTILI { get; set; }
    }

    /// <summary>
    /// A missing code falls back to the ID text, a missing name to "(adsız)", and a blank group to
    /// null. The weighed flag is true only for a non-blank TARTILI other than "H", so "E" gives
    /// true while "H" or null give false.
    /// </summary>
    private static Urun Eşle(UrunHam h) => new(
        h.ID,
        h.STOKKODU ?? h.ID.ToString(),
        h.STOKADI ?? "(adsız)",
        string.IsNullOrWhiteSpace(h.GRUPADI) ? null : h.GRUPADI,
        null, null,
        // KARYUZDE ≤ 0 ise kar oranı verilmemiş sayılır.
        h.KARYUZDE is > 0 ? h.KARYUZDE : null,
        !string.Equals(h.TARTILI, "H", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(h.TARTILI));

    public IReadOnlyList<MagazaAyOzet> MagazaAyOzeti(VeriFiltre filtre) => OzetHesap.MagazaAyOzeti(this, filtre);

    public IReadOnlyList<UrunMagazaAyOzet> UrunMagazaAyOzeti(VeriFiltre filtre) => OzetHesap.UrunMagazaAyOzeti(this, filtre);

    public IReadOnlyList<UrunAyOzet> UrunAyOzeti(VeriFiltre filtre) => OzetHesap.UrunAyOzeti(this, filtre);

    private static (string Where, DynamicParameters P) Süz(VeriFiltre f, string a, bool hareketTipKolon = true)
    {
        var p = new DynamicParameters();
        var kosullar = new List<string>
        {
            $"{a}.BELGETARIHI >= @bas",
            $"{a}.BELGETARIHI < @bit",
        };
        p.Add("bas", f.Başlangıç);
        p.Add("bit", f.Bitiş.Date.AddDays(1) > f.Bitiş ? f.Bitiş.Date.AddDays(1) : f.Bitiş); // inklüsif son gün
        if (hareketTipKolon)
        {
            kosullar.Add($"{a}.HAREKETTIPID IN @htipler");
            p.Add("htipler", HareketTipi.SatışVeİade);
        }
        // A null or empty store list adds no store condition, which leaves every store included.
        if (f.MağazaIdleri is { Count: > 0 })
        {
            kosullar.Add($"{a}.DEPOID IN @depolar");
            p.Add("depolar", f.MağazaIdleri);
        }
        return ("WHERE " + string.Join(" AND ", kosullar), p);
    }
}
