/*
 * Reads one year's changed invoices from SQL Server tables through Dapper and turns them into
 * canonical sales, sale lines and purchase items. DeğişenKayıtlar finds invoice headers whose
 * change date, or creation date when there is none, falls after the watermark. It splits their ids
 * by movement type and passes them to the shared loaders, which all query over one connection in
 * 500-id batches. SatışlarIdIle reuses the sales loaders for known ids. SatışParmakİzleri hashes
 * sales and return headers in a date range so a transfer can be verified.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SirketAnaliz.Adapters.Baglanti;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Adapters.Melsania;

/// <summary>
/// Melsania için artımlı kanonik delta: watermark (max CHANGEDATE; yoksa CREATEDATE)
/// üstü belgeler + satış satırları + alış kalemleri.
/// </summary>
public sealed class MelsaniaKanonikDelta : IKanonikDelta
{
    // Dapper DateTime'ı DATETIME olarak parametreler; DateTime.MinValue DATETIME
    // aralığının dışında kalır. 1900-01-01 güvenli alt sınır.
    private static readonly DateTime SqlDateTimeMin = new(1900, 1, 1);

    private readonly SqlBaglantiBilgi _bilgi;
    /// <summary>
    /// True only when the strategy string equals "yillik_veritabani" exactly; any other value,
    /// including null, keeps the connection's own database.
    /// </summary>
    private readonly bool _yıllıkDb;
    private readonly string _yılKalıbı;
    private readonly MelsaniaKanonikVeri _veri;

    public MelsaniaKanonikDelta(SqlBaglantiBilgi bilgi, MelsaniaKanonikVeri veri, string yılStratejisi, string yılDbKalıbı)
    {
        _bilgi = bilgi;
        _yıllıkDb = yılStratejisi == "yillik_veritabani";
        _veri = veri;
        // A null, empty or whitespace pattern falls back to the default; a custom pattern without
        // {YIL} gives the same database name for every year.
        _yılKalıbı = string.IsNullOrWhiteSpace(yılDbKalıbı) ? "MELSANIA{YIL}" : yılDbKalıbı;
    }

    private SqlConnection Bağlan(int yıl)
    {
        // In the yearly-database strategy the {YIL} token in the pattern is replaced by the year,
        // for example MELSANIA{YIL} becomes MELSANIA2024; otherwise null is passed and the
        // connection's own database is used.
        var veritabanı = _yıllıkDb ? _yılKalıbı.Replace("{YIL}", yıl.ToString()) : null;
        // The caller owns the returned connection; every method here disposes it with a using
        // declaration.
        return SqlBaglanti.KurIptalli(_bilgi, veritabanı);
    }

    /// <summary>
    /// Watermark alt sınırı bu kadar geri çekilir; saat kayması durumunda son
    /// kayıtların kaçmasını önlemek için. Test edilebilirlik için public sabit.
    /// </summary>
    public static readonly TimeSpan OverlapPenceresi = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Example: a watermark of 2024-03-10 12:00 gives a lower bound of 11:55, so documents changed
    /// at 11:57 are fetched again; the caller must tolerate these repeats.
    /// </summary>
    public DeltaSonuc DeğişenKayıtlar(int yıl, DateTime watermarkUtc)
    {
        var yBas = new DateTime(yıl, 1, 1);
        // yBit is the last second of the year, and the query uses yBit.AddSeconds(1) with a strict
        // "<", so the window ends at midnight of Jan 1 of the following year; for 2024 that is
        // BELGETARIHI < 2025-01-01 00:00:00.
        var yBit = new DateTime(yıl, 12, 31, 23, 59, 59);
        // MinValue (tam kurulum) → SqlDateTimeMin; aksi hâlde DATETIME parametresi taşar.
        var alt = watermarkUtc == DateTime.MinValue ? SqlDateTimeMin : watermarkUtc - OverlapPenceresi;
        // This clamps bounds that only fall below 1900 after the five-minute subtraction, for
        // example a watermark of 1900-01-01 00:02 becomes 1900-01-01.
        var altSınır = alt < SqlDateTimeMin ? SqlDateTimeMin : alt;

        // One connection serves the header query and all three loaders, so the per-year database
        // is resolved once per call.
        using var bağ = Bağlan(yıl);

        // Watermark üstü belgeler (yalnız yıl penceresi). Satış ve alış belgeleri
        // HAREKETTIPID ile ayrılır.
        var belgeler = bağ.Query<(long ID, int HAREKETTIPID, DateTime Cd)>(
            "SELECT ID, HAREKETTIPID, COALESCE(CHANGEDATE, CREATEDATE) AS Cd\r\n" +
            "FROM TBL_FATURA_MAIN\r\n" +
            "WHERE BELGETARIHI >= @yBas AND BELGETARIHI < @yBit\r\n" +
            "  AND COALESCE(CHANGEDATE, CREATEDATE) > @cd",
            new { yBas, yBit = yBit.AddSeconds(1), cd = altSınır }, commandTimeout: 120).ToList();

        // With nothing changed the watermark comes back unchanged, except after a full run from
        // MinValue, where the current time is returned so the next call does not rescan from 1900.
        if (belgeler.Count == 0)
            return new DeltaSonuc(null, null, null, null, null,
                watermarkUtc == DateTime.MinValue ? DateTime.Now : watermarkUtc);

        // Documents whose movement type is in neither HareketTipi set are not loaded.
        var satışIdleri = belgeler.Where(x => HareketTipi.SatışVeİade.Contains(x.HAREKETTIPID))
                                  .Select(x => x.ID).ToList();
        var alışIdleri = belgeler.Where(x => HareketTipi.Alış.Contains(x.HAREKETTIPID))
                                 .Select(x => x.ID).ToList();

        var satışlar = SatışlarYükle(bağ, satışIdleri);
        var satırlar = SatışSatırlarıYükle(bağ, satışIdleri);
        var alışlar  = AlışKalemleriYükle(bağ, alışIdleri);
        // The maximum covers all fetched documents, including those in neither set, so their
        // change dates still advance the watermark.
        var maxCd    = belgeler.Max(x => x.Cd);
        return new DeltaSonuc(satışlar, satırlar, alışlar, null, null, maxCd);
    }

    /// <summary>Bilinen belge id'leri için satış belgesi + kalemleri (eksikleri tamamlama yolu).</summary>
    public DeltaSonuc SatışlarIdIle(int yıl, IReadOnlyCollection<long> satışIdleri)
    {
        using var bağ = Bağlan(yıl);
        // The ids are materialised once so both loaders share the same list and its count check.
        var ids = satışIdleri.ToList();
        var satışlar = SatışlarYükle(bağ, ids);
        var satırlar = SatışSatırlarıYükle(bağ, ids);
        // The returned watermark is the current UTC time rather than a document date.
        return new DeltaSonuc(satışlar, satırlar, null, null, null, DateTime.UtcNow);
    }

    /// <summary>
    /// Returns null on an empty id list, so callers can tell "nothing requested" apart from an
    /// empty result.
    /// </summary>
    private IReadOnlyList<Satis>? SatışlarYükle(SqlConnection c, IReadOnlyList<long> idler)
    {
        if (idler.Count == 0) return null;
        var liste = new List<Satis>(idler.Count);
        // Dapper expands the list into one SQL parameter per id, so batching at 500 keeps each
        // command well below SQL Server's parameter limit.
        foreach (var parça in idler.Chunk(500))
        {
            // Net is gross minus VAT; for example TOPLAMTUTAR 120 and KDVTUTARI 20 give
            // KdvliTutar(100, 120). A CREATEUSERID of 0 is stored as no user.
            liste.AddRange(c.Query<MelsaniaSatisHam>(
                    "SELECT m.ID, m.DEPOID, m.BELGETARIHI, m.CREATEUSERID,\r\n" +
                    "       m.HAREKETTIPID, m.TOPLAMTUTAR, m.KDVTUTARI\r\n" +
                    "FROM TBL_FATURA_MAIN m\r\n" +
                    "WHERE m.ID IN @ids",
                    new { ids = parça }, commandTimeout: 120)
                .Select(h => new Satis(h.ID, h.DEPOID, h.BELGETARIHI,
                    h.CREATEUSERID == 0 ? null : h.CREATEUSERID,
                    HareketTipi.Çöz(h.HAREKETTIPID),
                    new KdvliTutar(h.TOPLAMTUTAR - h.KDVTUTARI,
                        h.TOPLAMTUTAR))));
        }
        return liste;
    }

    private IReadOnlyList<SatisSatiri>? SatışSatırlarıYükle(SqlConnection c, IReadOnlyList<long> satışIdleri)
    {
        if (satışIdleri.Count == 0) return null;
        // The product cost map is fetched once per call and reused for every batch.
        var u = _veri.UrunMaliyetHaritasi();
        var liste = new List<SatisSatiri>();
        foreach (var parça in satışIdleri.Chunk(500))
        {
            foreach (var h in c.Query<MelsaniaDetayHam>(
                "SELECT m.ID, d.STOKID, m.DEPOID, m.BELGETARIHI, m.HAREKETTIPID,\r\n" +
                "       d.MIKTAR, d.BIRIMFIYATI, d.TOPLAMTUTAR, d.KDVTUTARI,\r\n" +
                "       d.INDIRIMTUTARI\r\n" +
                "FROM TBL_FATURA_DETAY d\r\n" +
                "JOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID\r\n" +
                "WHERE m.ID IN @ids",
                new { ids = parça }, commandTimeout: 120))
            {
                var belge = HareketTipi.Çöz(h.HAREKETTIPID);
                // A product missing from the map gets cost 0 with MaliyetKaynak.Yok, so zero cost
                // can be told apart from a real cost.
                var maliyetBulundu = u.TryGetValue(h.STOKID, out var mal);
                var net = h.TOPLAMTUTAR - h.KDVTUTARI;
                liste.Add(new SatisSatiri(h.ID, h.STOKID, h.DEPOID, h.BELGETARIHI, belge, h.MIKTAR, h.BIRIMFIYATI,
                    new KdvliTutar(net, h.TOPLAMTUTAR),
                    maliyetBulundu ? mal : 0m, h.INDIRIMTUTARI,
                    maliyetBulundu ? MaliyetKaynak.Alis : MaliyetKaynak.Yok));
            }
        }
        return liste;
    }

    /// <summary>
    /// Returns null on an empty id list; otherwise it returns one item per qualifying detail line
    /// of the given documents.
    /// </summary>
    private IReadOnlyList<AlisKalem>? AlışKalemleriYükle(SqlConnection c, IReadOnlyList<long> belgeIdleri)
    {
        if (belgeIdleri.Count == 0) return null;
        var liste = new List<AlisKalem>();
        foreach (var parça in belgeIdleri.Chunk(500))
        {
            // The SQL filter drops lines with zero or negative quantity or net, so the unit cost
            // division never divides by zero; a net of 250 for 10 units gives 25.
            liste.AddRange(c.Query<(long BelgeId, int STOKID, DateTime BELGETARIHI, decimal MIKTAR, decimal Net)>(
                    "SELECT m.ID AS BelgeId, d.STOKID, m.BELGETARIHI, d.MIKTAR,\r\n" +
                    "       (d.TOPLAMTUTAR - d.KDVTUTARI) AS Net\r\n" +
                    "FROM TBL_FATURA_DETAY d\r\n" +
                    "JOIN TBL_FATURA_MAIN m ON m.ID = d.BELGEID\r\n" +
                    "WHERE m.ID IN @ids\r\n" +
                    "  AND d.MIKTAR > 0 AND (d.TOPLAMTUTAR - d.KDVTUTARI) > 0",
                    new { ids = parça }, commandTimeout: 120)
                .Select(r => new AlisKalem(r.STOKID, r.BELGETARIHI, r.MIKTAR, r.Net / r.MIKTAR, r.BelgeId)));
        }
        return liste;
    }

    /// <summary>
    /// Dar parmak izi yüzeyi — aktarım sonrası doğrulama için. Tarih aralığındaki
    /// satış ve iade belgelerinin parmak izlerini döner.
    /// </summary>
    public IReadOnlyList<SatisParmakIzi> SatışParmakİzleri(DateTime başlangıç, DateTime bitiş)
    {
        // The database year comes from the start date only, so a range that crosses into the next
        // year is still read from the start year's database.
        var yıl = başlangıç.Year;
        using var bağ = Bağlan(yıl);
        var liste = new List<SatisParmakIzi>();
        // The end bound is the day after bitiş with a strict "<", so a bitiş of 2024-03-31 covers
        // documents up to 2024-04-01 00:00.
        foreach (var (id, depoId, belgeTarihi, toplamTutar, kdvTutari) in bağ.Query<(long ID, int DEPOID, DateTime BELGETARIHI, decimal TOPLAMTUTAR, decimal KDVTUTARI)>(
            "SELECT m.ID, m.DEPOID, m.BELGETARIHI,\r\n" +
            "       m.TOPLAMTUTAR, m.KDVTUTARI\r\n" +
            "FROM TBL_FATURA_MAIN m\r\n" +
            "WHERE m.BELGETARIHI >= @b AND m.BELGETARIHI < @e\r\n" +
            "  AND m.HAREKETTIPID IN @htip",
            new { b = başlangıç, e = bitiş.AddDays(1), htip = HareketTipi.SatışVeİade }, commandTimeout: 180))
        {
            var net = toplamTutar - kdvTutari;
            // The hash uses date, depot, net and gross but not the id; the id is stored beside it
            // to pair each hash with its document.
            liste.Add(new SatisParmakIzi(id, ParmakIziHash.Hesapla(belgeTarihi, depoId, net, toplamTutar)));
        }
        return liste;
    }

    // Dapper eşlemesi için ham satır tipleri.
    private sealed class MelsaniaSatisHam { public long ID { get; set; } public int DEPOID { get; set; } public DateTime BELGETARIHI { get; set; } public int CREATEUSERID { get; set; } public int HAREKETTIPID { get; set; } public decimal TOPLAMTUTAR { get; set; } public decimal KDVTUTARI { get; set; } }
    /// <summary>
    /// ID here holds the header id from m.ID, not a detail row id, so each line links back to its
    /// invoice.
    /// </summary>
    private sealed class MelsaniaDetayHam { public long ID { get; set; } public int STOKID { get; set; } public int DEPOID { get; set; } public DateTime BELGETARIHI { get; set; } public int HAREKETTIPID { get; set; } public decimal MIKTAR { get; set; } public decimal BIRIMFIYATI { get; set; } public decimal TOPLAMTUTAR { get; set; } public decimal KDVTUTARI { get; set; } public decimal INDIRIMTUTARI { get; set; } }
}
