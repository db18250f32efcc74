using System.Text.RegularExpressions;
using Dapper;

namespace SirketAnaliz.Adapters.Baglanti;

/// <summary>
/// Otomatik sunucu bağlantı keşfi — sunucudaki çevrimiçi kullanıcı veritabanları listelenir ve
/// her biri tablo imzasıyla ERP veritabanı olarak teşhis edilir. Sunucuda hiçbir yapı oluşturulmaz.
///
/// Stratejiler:
///   - tek_veritabani: tek ERP imzalı veritabanı ya da yıl desenli grup yok.
///   - yillik_veritabani: aynı ön-eki paylaşan, yıl sonekli en az iki ERP imzalı veritabanı.
///   - tek_veritabani (fallback): hiçbir ERP imzalı veritabanı bulunamadı; adaylar listeden seçilir.
/// </summary>
public static class BaglantiKesif
{
    // ERP imzaları: veritabanı listelenen tabloların tümünü taşıyorsa o ERP olarak tanınır.
    private static readonly (string Ad, string[] Tablolar)[] ErpImzalari =
    {
        ("Melsania", new[] { "TBL_FATURA_MAIN", "TBL_FATURA_DETAY", "TBL_STOK_MAIN" }),
    };

    public static async Task<KesifSonuc> Kesfet(
        SqlBaglantiBilgi b, CancellationToken iptal = default)
    {
        List<string> dbAdlari;
        try
        {
            await using var master = SqlBaglanti.KurIptalli(b, veritabaniEzme: "master");
            await master.OpenAsync(iptal).ConfigureAwait(false);
            // Ids up to 4 are the system databases; only ONLINE ones are listed, because others
            // cannot be opened for the table check below.
            const string Liste = "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' ORDER BY name";
            var liste = await master.QueryAsync<string>(new CommandDefinition(Liste, cancellationToken: iptal))
                .ConfigureAwait(false);
            dbAdlari = liste.ToList();
        }
        catch (Exception ex)
        {
            // A listing failure returns Başarılı false with no candidates, while an empty list
            // still counts as success.
            return new KesifSonuc(
                Başarılı: false, Veritabanlari: Array.Empty<VeritabaniAday>(),
                OnerilenVeritabani: null, OnerilenStrateji: "tek_veritabani", OnerilenKalip: null, YillikYillar: Array.Empty<int>(),
                Mesaj: "Veritabanı listesi alınamadı: " + ex.Message);
        }

        var adaylar = new List<VeritabaniAday>(dbAdlari.Count);
        // Each database is checked one at a time, over its own connection; a failed check marks
        // that database as not ERP and does not stop discovery.
        foreach (var db in dbAdlari)
        {
            var (erpMi, erpAdı) = await ErpTani(b, db, iptal).ConfigureAwait(false);
            adaylar.Add(new VeritabaniAday(db, erpMi, erpAdı));
        }

        var erpAdaylar = adaylar.Where(a => a.ErpMi).Select(a => a.Ad).ToList();
        var duzen = YilDuzeniCoz(erpAdaylar);
        var mesaj = erpAdaylar.Count == 0
            ? (adaylar.Count == 0 ? "Erişilebilir veritabanı bulunamadı — bilgileri kontrol edin." : "ERP veritabanı otomatik tanınamadı — listeden seçin.")
            : (duzen.Strateji == "yillik_veritabani"
                ? $"Yıllık ayrı veritabanı algılandı ({string.Join(", ", duzen.Yillar)})."
                : $"Veritabanı bulundu: {duzen.OnerilenDb}.");

        return new KesifSonuc(true, adaylar, duzen.OnerilenDb, duzen.Strateji, duzen.Kalip, duzen.Yillar, mesaj);
    }

    /// <summary>ERP-imzalı veritabanı adı listesinden strateji + (gerekirse) yıllık şablon çözer.
    /// Saf fonksiyon (ağ yok). Adlar <see cref="YilDeseni"/> ile ön-ek + yıl olarak ayrılır; aynı
    /// ön-eki paylaşan en az iki veritabanı varsa kalıp (`{ön-ek}{YIL}`), yıllar ve en büyük yılın
    /// veritabanı döner; yoksa ilk aday tek veritabanı olarak önerilir.</summary>
    public static YilDuzeni YilDuzeniCoz(IReadOnlyList<string> erpDbler)
    {
        if (erpDbler.Count == 0)
            return new YilDuzeni("tek_veritabani", null, null, Array.Empty<int>());

        // Aynı ön-eki paylaşan DB'ler gruplanır; en az 2 yıl içerenden yıllık ayrı DB seçilir.
        var gruplar = new Dictionary<string, List<(string Ad, int Yil)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var ad in erpDbler)
        {
            var e = YilDeseni.Match(ad);
            // Names that do not end in a year from 2000 to 2099 are dropped; the bound check only
            // repeats that range, since the pattern already allows only "20" plus two digits.
            if (!e.Success || !int.TryParse(e.Groups["y"].Value, out var yil) || yil < 2000 || yil > 2100) continue;
            var onek = e.Groups["p"].Value;
            if (!gruplar.TryGetValue(onek, out var liste)) gruplar[onek] = liste = new();
            liste.Add((ad, yil));
        }
        // The group with the most years wins, and ties go to the alphabetically first prefix so
        // the result does not depend on input order.
        var enIyi = gruplar
            .Where(g => g.Value.Count >= 2)
            .OrderByDescending(g => g.Value.Count)
            .ThenBy(g => g.Key)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence gives a default pair whose Value is null, so this
        // pattern test doubles as the "no group found" check.
        if (enIyi.Value is { Count: >= 2 } secili)
        {
            var sirali = secili.OrderBy(x => x.Yil).ToList();
            var yillar = sirali.Select(x => x.Yil).ToList();
            // Example: prefix "ABC" with years 2022 and 2023 gives the pattern "ABC{YIL}", and the
            // suggestion is the 2023 database.
            var kalip = enIyi.Key + "{YIL}";
            var oneri = sirali[^1].Ad;
            return new YilDuzeni("yillik_veritabani", kalip, oneri, yillar);
        }
        // Here the first ERP name in input order is suggested, which follows the name order of the
        // database list query.
        return new YilDuzeni("tek_veritabani", null, erpDbler[0], Array.Empty<int>());
    }

    // Tablo adları büyük harfe çevrilip imzalarla karşılaştırılır; iptal dışındaki herhangi bir
    // hata halinde veritabanı tanınmamış sayılır.
    private static async Task<(bool ErpMi, string? ErpAdı)> ErpTani(SqlBaglantiBilgi b, string db, CancellationToken iptal)
    {
        try
        {
            await using var cDb = SqlBaglanti.KurIptalli(b, veritabaniEzme: db);
            await cDb.OpenAsync(iptal).ConfigureAwait(false);
            // The upper-cased set makes the match against the upper-case signature names
            // case-insensitive.
            var mevcutTablolar = (await cDb.QueryAsync<string>(
                new CommandDefinition("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'",
                    cancellationToken: iptal)).ConfigureAwait(false))
                .Select(t => t.ToUpperInvariant()).ToHashSet();
            foreach (var (ad, tablolar) in ErpImzalari)
                if (tablolar.All(mevcutTablolar.Contains))
                    return (true, ad);
            return (false, null);
        }
        catch when (!iptal.IsCancellationRequested) { return (false, null); }
    }

    /// <summary>
    /// The lazy prefix leaves the last four characters to the year: "ABC2023" gives prefix "ABC"
    /// and year 2023, while "ABC2023X" does not match.
    /// </summary>
    private static readonly Regex YilDeseni = new(@"^(?<p>.*?)(?<y>20\d{2})$", RegexOptions.Compiled);
}
