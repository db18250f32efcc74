using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SirketAnaliz.Adapters.Baglanti;
using SirketAnaliz.Adapters.Melsania;
using SirketAnaliz.Core.Raporlama;
using SirketAnaliz.Core.Raporlar;
using SirketAnaliz.Host.Eslesme;
using SirketAnaliz.Host.Noise;
using SirketAnaliz.Host.Uygulama;
using SirketAnaliz.Host.Uygulama.Dogrulama;
using SirketAnaliz.Licensing;
using Velopack;

namespace SirketAnaliz.Host;

/// <summary>
/// Başlangıç. Argümansız: servis (arka plan işleri Ctrl+C'ye kadar). Komutlar <c>--ad=değer</c>
/// biçimindedir: <c>--kurulum</c> (kurulum sihirbazı), <c>--lisans=ANAHTAR</c> (lisans aktivasyonu),
/// <c>--iptal-tani=YIL</c> (iptal izi tanısı), <c>--dogrula=YIL [--melsania-kar=TUTAR]</c> (rapor doğrulayıcıları).
/// </summary>
public static class Program
{
    /// <summary>Programın sürümü (derlemenin sürümü, üç hane): lisans sunucusuna ve güncellemeye gider.</summary>
    private static readonly string Sürüm = typeof(Program).Assembly.GetName().Version!.ToString(3);

    public static async Task<int> Main(string[] args)
    {
        VelopackApp.Build().Run();
        PdfAyarla();
        var a = Argümanlar(args);
        if (a.ContainsKey("kurulum")) return await Kurulum(a);
        if (a.TryGetValue("lisans", out var lisansAnahtarı)) return await Lisans(lisansAnahtarı);
        if (a.TryGetValue("iptal-tani", out var iy)) return IptalTani.Çalıştır(int.Parse(iy));
        if (a.TryGetValue("dogrula", out var dy)) return Dogrula(int.Parse(dy), a.GetValueOrDefault("melsania-kar"));

        var kurucu = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        Hizmetler(kurucu.Services);
        using var host = kurucu.Build();
        var günlük = host.Services.GetRequiredService<Gunluk>();
        günlük.Bilgi("baslangic", "Servis başladı.");
        await host.RunAsync();
        günlük.Bilgi("baslangic", "Servis durdu.");
        return 0;
    }

    /// <summary>
    /// QuestPDF bir kez, başta: lisans türü (GeneratePdf bunsuz fırlatır) ve makinenin yazı
    /// tipleri; RaporDisari'nin yazı tipi zincirinde makinede olmayan aile atlanır.
    /// </summary>
    public static void PdfAyarla()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
    }

    /// <summary>Servisin sınıfları: hepsi tekil, zamanlayıcı arka plan hizmeti.</summary>
    public static void Hizmetler(IServiceCollection s)
    {
        s.AddSingleton<UygulamaKlasor>();
        s.AddSingleton(sp => GizliDepoFabrika.Oluştur(sp.GetRequiredService<UygulamaKlasor>().Sırlar));
        s.AddSingleton<AyarDeposu>();
        s.AddSingleton<Gunluk>();
        s.AddSingleton<IslemDurumu>();
        s.AddSingleton<VeriOnbellek>();
        s.AddSingleton<SnapshotYonetici>();
        s.AddSingleton<KanonikVeriSaglayici>();
        s.AddSingleton<SnapshotKuyruk>();
        s.AddSingleton<TazelemeServisi>();
        s.AddSingleton(_ =>
        {
            var kayıt = new RaporRegistry();
            foreach (var r in new IRapor[]
            {
                new SatisHizi(), new ZararinaSatilan(), new MarjHedefAlti(), new KarsilastirmaliDonem(),
                new IskontoRaporu(), new KasiyerAnalizi(), new KasapFire(), new SatinalmaFazlaAlim(),
                new MagazaKorlugu(), new ToplamCiro(), new OluStok(),
            })
                kayıt.Kaydet(r);
            return kayıt;
        });
        s.AddSingleton<PinServisi>();
        s.AddSingleton<MakineAnahtarciligi>();
        s.AddSingleton<DukkanAnahtarcisi>();
        s.AddSingleton(sp => new GuvenlikDb(sp.GetRequiredService<UygulamaKlasor>().Kök));
        // Aktarıcı: allowlist, eşleşme, lisans ve istemci (tek örnek hem hizmet hem arka plan hizmeti).
        s.AddSingleton<YerelAllowlistDepo>();
        s.AddSingleton<PairOturumYoneticisi>();
        s.AddSingleton<ILisansApiIstemci>(sp =>
            new LisansApiIstemci(new HttpClient(), sp.GetRequiredService<AyarDeposu>().Güncel.ApiTabanUrl));
        s.AddSingleton<ILisansYonetici>(sp => new LisansYonetici(sp.GetRequiredService<IGizliDepo>(),
            sp.GetRequiredService<ILisansApiIstemci>(),
            popPubKeyB64: sp.GetRequiredService<MakineAnahtarciligi>().AcikAnahtarBase64,
            noisePubKeyB64: sp.GetRequiredService<DukkanAnahtarcisi>().AcikAnahtarBase64Url));
        s.AddSingleton<AktariciIstemciGuvenli>();
        s.AddHostedService(sp => sp.GetRequiredService<AktariciIstemciGuvenli>());
        s.AddSingleton(sp => new TelemetryIstemci(new HttpClient(),
            sp.GetRequiredService<AyarDeposu>().Güncel.ApiTabanUrl, sp.GetRequiredService<ILisansYonetici>().MasaustuJetonuOku));
        s.AddSingleton<IGuncellemeServisi>(sp => new GuncellemeServisi(
            sp.GetRequiredService<ILisansYonetici>(), Sürüm, sp.GetRequiredService<TelemetryIstemci>()));
        s.AddHostedService<TazelemeZamanlayici>();
    }

    /// <summary>"--ad=değer" ve "--ad" biçimindeki argümanlar; değersiz olanın değeri boş.</summary>
    private static Dictionary<string, string> Argümanlar(string[] args) =>
        args.Where(x => x.StartsWith("--"))
            .Select(x => x[2..].Split('=', 2))
            .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");

    /// <summary>
    /// Lisans aktivasyonu, servisin kayıtlarıyla: sonuç durumu, mesajı ve kodu yazılır; çıkış kodu
    /// lisans etkinse 0, değilse 1.
    /// </summary>
    private static async Task<int> Lisans(string anahtar)
    {
        var s = new ServiceCollection();
        Hizmetler(s);
        using var sp = s.BuildServiceProvider();
        var bilgi = await sp.GetRequiredService<ILisansYonetici>().Aktive(anahtar, Sürüm);
        Console.WriteLine($"{bilgi.Durum}: {bilgi.Mesaj}" + (bilgi.HataKodu is null ? "" : $" ({bilgi.HataKodu})"));
        return bilgi.Durum == LisansDurum.Aktif ? 0 : 1;
    }

    /// <summary>
    /// Kurulum sihirbazı: sunucu, kullanıcı ve şifre (argümandan ya da sorarak); keşif ve bağlantı
    /// testi; başarılıysa ayarlar ve şifre kaydedilir, bu yılın snapshot'ı alınır ve geçmiş yıllar
    /// kuyruğa girer (snapshot alınamazsa yazılır, çıkış yine 0); değilse hiçbir şey yazılmaz.
    /// </summary>
    private static async Task<int> Kurulum(Dictionary<string, string> a)
    {
        string Sor(string ad, string soru)
        {
            if (a.TryGetValue(ad, out var d) && d.Length > 0) return d;
            Console.Write(soru + ": ");
            return Console.ReadLine()?.Trim() ?? "";
        }
        var bilgi = new SqlBaglantiBilgi(Sor("sunucu", "SQL Server"), "master",
            Sor("kullanici", "Kullanıcı"), Sor("sifre", "Şifre"),
            Sifrele: !a.TryGetValue("sifrele", out var ş) || ş != "false");

        var keşif = await BaglantiKesif.Kesfet(bilgi);
        Console.WriteLine(keşif.Mesaj);
        string? db = a.GetValueOrDefault("veritabani") ?? keşif.OnerilenVeritabani;
        var test = await SqlBaglanti.TestEt(bilgi with { Veritabani = db ?? "master" });
        Console.WriteLine(test.Başarılı ? $"{test.Mesaj} ({test.SunucuSürümü})" : test.Mesaj);
        if (!test.Başarılı || db is null) return 1;

        var klasör = new UygulamaKlasor();
        var ayar = new AyarDeposu(klasör, GizliDepoFabrika.Oluştur(klasör.Sırlar));
        var g = ayar.Güncel;
        g.Sql = new SqlAyar
        {
            Sunucu = bilgi.Sunucu, Veritabani = db, Kullanici = bilgi.Kullanici,
            Sifrele = bilgi.Sifrele, SertifikayaGuven = bilgi.SertifikayaGuven,
        };
        g.YilStratejisi = keşif.OnerilenStrateji;
        g.YilDbKalibi = keşif.OnerilenKalip;
        g.KurulumTamam = true;
        ayar.Kaydet();
        ayar.SqlSifreYaz(bilgi.Sifre);
        Console.WriteLine($"Kaydedildi: {klasör.AyarDosyası} ({g.YilStratejisi}).");

        // Sihirbazın snapshot adımları, servisin kayıtlarıyla: bu yılın ilk snapshot'ı alınır
        // (beklenir), ERP'nin öteki yılları kuyruğa girer; servisin zamanlayıcısı onları alır.
        var s = new ServiceCollection();
        Hizmetler(s);
        using var sp = s.BuildServiceProvider();
        var yön = sp.GetRequiredService<SnapshotYonetici>();
        var canlı = sp.GetRequiredService<KanonikVeriSaglayici>().CanliVeDelta()!.Value.Tam;
        int yıl = DateTime.Today.Year;
        yön.Al(yıl, canlı);
        while (yön.Durum(yıl).Calisiyor) await Task.Delay(200);
        var d = yön.Durum(yıl);
        Console.WriteLine(d.Var && !d.Bozuk ? $"Snapshot alındı ({yıl})."
            : $"Snapshot alınamadı ({yıl}): {d.Hata ?? "ayrıntı günlükte"} — --kurulum'u yeniden çalıştırın.");
        sp.GetRequiredService<SnapshotKuyruk>().EkleHepsi(canlı.MevcutYıllar(), yön);
        return 0;
    }

    /// <summary>Raporların on üç doğrulayıcısı (Uygulama/Dogrulama), rapor numarası sırasıyla.</summary>
    public static IRaporDogrulayici[] Dogrulayicilar() =>
    [
        new SatisHiziDogrulayici(), new ZararinaDogrulayici(), new MarjDogrulayici(), new KarsilastirmaliDonemDogrulayici(),
        new EskiYilDogrulayici(), new IskontoDogrulayici(), new IptalKontrolDogrulayici(), new KasiyerDogrulayici(),
        new KasapDogrulayici(), new SatinalmaFazlaDogrulayici(), new AlisFiyatiDogrulayici(),
        new MagazaKorluguDogrulayici(), new OluStokDogrulayici(),
    ];

    /// <summary>
    /// Doğrulama: her doğrulayıcı yılın ham verisini (açık bağlantı; yıllık-DB modunda o yılın DB'si)
    /// canlı kanonik veriyle karşılaştırır; üç kapı ve genel durum yazılır. <c>--melsania-kar=</c>
    /// (ondalık nokta) Melsania kâr toplamıdır. Çıkış: 0 bitti, 2 bağlantı yok, 1 SQL hatası.
    /// </summary>
    private static int Dogrula(int yıl, string? melsaniaKâr)
    {
        var klasör = new UygulamaKlasor();
        var ayar = new AyarDeposu(klasör, GizliDepoFabrika.Oluştur(klasör.Sırlar));
        if (!ayar.SqlBağlantısıVar) { Console.WriteLine("✖ Bağlantı yok — önce --kurulum."); return 2; }
        var g = ayar.Güncel;
        var bilgi = new SqlBaglantiBilgi(g.Sql.Sunucu, g.Sql.Veritabani, g.Sql.Kullanici, ayar.SqlSifreOku(),
            g.Sql.Sifrele, g.Sql.SertifikayaGuven);
        var veri = new MelsaniaKanonikVeri(bilgi, g.YilStratejisi, g.YilDbKalibi!);
        var gerçek = new MelsaniaGercek(Kâr: string.IsNullOrEmpty(melsaniaKâr) ? null
            : decimal.Parse(melsaniaKâr, CultureInfo.InvariantCulture));
        string? yılDb = g.YilStratejisi == "yillik_veritabani"
            ? (string.IsNullOrWhiteSpace(g.YilDbKalibi) ? "MELSANIA{YIL}" : g.YilDbKalibi).Replace("{YIL}", yıl.ToString()) : null;
        try
        {
            using var c = new SqlConnection(SqlBaglanti.DizeKur(bilgi, yılDb));
            c.Open();
            foreach (var d in Dogrulayicilar())
            {
                var s = d.Çalıştır(c, yıl, veri, gerçek);
                Console.WriteLine($"[{s.RaporId}] {s.Ad} ({s.Yıl}): {s.GenelDurum}");
                foreach (var k in new[] { s.Kapı1, s.Kapı2, s.Kapı3 })
                    Console.WriteLine($"    {(k.Geçti ? "✔" : "✖")} {(k.Detay.StartsWith(k.Ad) ? "" : k.Ad + ": ")}{k.Detay}");
            }
        }
        catch (SqlException ex) { Console.WriteLine("✖ SQL hatası: " + ex.Message); return 1; }
        return 0;
    }
}
