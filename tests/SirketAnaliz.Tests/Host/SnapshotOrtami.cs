using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using SirketAnaliz.Adapters.Snapshot;
using SirketAnaliz.Host;
using SirketAnaliz.Host.Uygulama;

namespace SirketAnaliz.Tests.Host;

/// <summary>
/// Servisin kayıtları (Program.Hizmetler), `--kurulum`'un yazdığı gibi SQL yer tutucusuna bağlı:
/// geçen ve bu yılın veritabanları (örnek veri kendi yılında), yıllık strateji, ayarlar geçici
/// SIRKETANALIZ_APPDATA altında.
/// </summary>
public sealed class SnapshotOrtami : IDisposable
{
    /// <summary>
    /// Fixed when the type is first used, so every fixture and test in the process works with the
    /// same year, even if the date changes during the run.
    /// </summary>
    public static readonly int Yıl = DateTime.Today.Year;
    public SqlDuzenek Sql { get; } = SqlDuzenek.Kur($"MELSANIA{Yıl - 1}", $"MELSANIA{Yıl}");
    private readonly string _kök = Directory.CreateTempSubdirectory("snapshot-").FullName;
    private readonly ServiceProvider _sp;

    public SnapshotOrtami()
    {
        // Set before the provider is built, so services resolved from it see the temporary root.
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", _kök);
        var s = new ServiceCollection();
        Program.Hizmetler(s);
        _sp = s.BuildServiceProvider();
        var ayar = Al<AyarDeposu>();
        // The port comes from the running SQL fixture, written in SQL Server's "host,port" form.
        // Tests later expect this exact server and database text inside snapshot meta and file
        // names.
        ayar.Güncel.Sql = new SqlAyar { Sunucu = $"127.0.0.1,{Sql.Sunucu.Port}", Veritabani = $"MELSANIA{Yıl}", Kullanici = "sa", Sifrele = false };
        ayar.Güncel.YilStratejisi = "yillik_veritabani";
        ayar.Güncel.KurulumTamam = true;
        ayar.Kaydet();
        // The password is stored separately from the settings file, after Kaydet.
        ayar.SqlSifreYaz(SqlDuzenek.Şifre);
    }

    public T Al<T>() where T : notnull => _sp.GetRequiredService<T>();
    public SnapshotYonetici Yönetici => Al<SnapshotYonetici>();
    public TazelemeServisi Tazeleme => Al<TazelemeServisi>();
    public TazelemeZamanlayici Zamanlayici() => ActivatorUtilities.CreateInstance<TazelemeZamanlayici>(_sp);

    /// <summary>Yılın snapshot'ını canlı kaynaktan alır, bitmesini bekler.</summary>
    public SnapshotDurum SnapshotAl(int yıl)
    {
        // Al returns false when a snapshot for the year is already running, so this also checks
        // that nothing was in progress.
        Assert.True(Yönetici.Al(yıl, Al<KanonikVeriSaglayici>().CanliVeDelta()!.Value.Tam));
        Bekle(() => !Yönetici.Durum(yıl).Calisiyor);
        return Yönetici.Durum(yıl);
    }

    /// <summary>Snapshot meta'sına doğrudan yazar: yaş (alindi_utc), şema sürümü.</summary>
    public void MetaYaz(int yıl, string anahtar, string değer)
    {
        using var depo = SqliteSnapshotDepo.Ac(Yönetici.DosyaYolu(yıl));
        depo.MetaAnahtarYaz(anahtar, değer);
    }

    public void Yaşlandır(int yıl, TimeSpan yaş) =>
        MetaYaz(yıl, "alindi_utc", (DateTime.UtcNow - yaş).ToString("o", CultureInfo.InvariantCulture));

    /// <summary>Arka plandaki işin sonucunu en çok 20 sn bekler.</summary>
    public static void Bekle(Func<bool> koşul)
    {
        // Polls every 20 ms. The assertion fails the test once 20 s have passed since the first
        // check.
        for (var t = DateTime.UtcNow; !koşul(); Thread.Sleep(20))
            Assert.True(DateTime.UtcNow - t < TimeSpan.FromSeconds(20), "beklenen durum gelmedi");
    }

    public void Dispose()
    {
        // The provider is disposed first so its services stop before the environment variable and
        // the database go away.
        _sp.Dispose();
        Environment.SetEnvironmentVariable("SIRKETANALIZ_APPDATA", null);
        Sql.Dispose();
        try { Directory.Delete(_kök, true); } catch (IOException) { /* arka plan günlüğü yazıyor olabilir */ }
    }
}
