// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlSunucu;

/// <summary>
/// Microsoft SQL Server yerine geçen küçük TDS uç noktası (yalnız testler ve bu makinede denemeler için):
/// 127.0.0.1'de dinler, Microsoft.Data.SqlClient bağlantılarını kabul eder ve programın T-SQL cümlelerini
/// bir klasördeki SQLite dosyaları üzerinde çalıştırır. Her veritabanı &lt;klasör&gt;/&lt;AD&gt;.db dosyasıdır;
/// master (ve tempdb, model, msdb) klasörün kendisidir, dosyası yoktur. Şifreleme yoktur: istemci
/// <c>Encrypt=false</c> ile bağlanmalıdır.
/// </summary>
public sealed class Sunucu : IDisposable
{
    internal const string Sürüm =
        "Microsoft SQL Server 2019 (SqlSunucu stand-in) - 15.0.2000.5 (X64)\n" +
        "\tSQLite-backed TDS stand-in for tests on this machine\n" +
        "\tCopyright (C) SirketAnaliz tests\n" +
        "\tDeveloper Edition (64-bit) on Linux\n";

    internal static readonly string[] SistemVeritabanları = ["master", "tempdb", "model", "msdb"];

    private readonly TcpListener _dinleyici;
    private readonly HashSet<TdsOturum> _oturumlar = [];
    private volatile bool _kapandı;

    /// <summary>Veritabanı dosyalarının klasörü.</summary>
    public string Klasör { get; }

    /// <summary>Dinlenen TCP portu (127.0.0.1).</summary>
    public int Port { get; }

    internal string Şifre { get; }

    /// <summary>127.0.0.1:<paramref name="port"/> üzerinde dinlemeye başlar (0: boş bir port).
    /// Her kullanıcı adı kabul edilir; şifre <paramref name="şifre"/> olmalıdır.</summary>
    public Sunucu(string klasör, string şifre, int port = 0)
    {
        Klasör = Path.GetFullPath(klasör);
        Directory.CreateDirectory(Klasör);
        Şifre = şifre;
        _dinleyici = new TcpListener(IPAddress.Loopback, port);
        _dinleyici.Start();
        Port = ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
        new Thread(Kabul) { IsBackground = true, Name = "SqlSunucu " + Port }.Start();
    }

    private void Kabul()
    {
        while (!_kapandı)
        {
            TcpClient istemci;
            try { istemci = _dinleyici.AcceptTcpClient(); }
            catch (Exception) when (_kapandı) { return; }
            catch (SocketException) { continue; }
            istemci.NoDelay = true;
            var oturum = new TdsOturum(this, istemci);
            lock (_oturumlar) _oturumlar.Add(oturum);
            new Thread(oturum.Çalıştır) { IsBackground = true, Name = "SqlSunucu oturum" }.Start();
        }
    }

    internal void Çıkar(TdsOturum oturum) { lock (_oturumlar) _oturumlar.Remove(oturum); }

    /// <summary>Klasördeki veritabanları (.db dosyalarının adları, büyük/küçük harf duyarsız sıralı).</summary>
    internal IReadOnlyList<string> Veritabanları() =>
        Directory.EnumerateFiles(Klasör, "*.db")
            .Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Where(a => !SistemVeritabanları.Contains(a, StringComparer.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Veritabanı adının dosyası (SQL Server gibi büyük/küçük harf duyarsız) ya da null.</summary>
    internal string? DosyaBul(string ad) =>
        Directory.EnumerateFiles(Klasör, "*.db")
            .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), ad, StringComparison.OrdinalIgnoreCase));

    /// <summary>Dinlemeyi bırakır ve açık bağlantıları kapatır.</summary>
    public void Dispose()
    {
        _kapandı = true;
        _dinleyici.Stop();
        TdsOturum[] açık;
        lock (_oturumlar) açık = [.. _oturumlar];
        foreach (var o in açık) o.Kapat();
    }

    /// <summary>Melsania biçimli şema (gömülü melsania-sema.sql).</summary>
    public static string MelsaniaŞeması()
    {
        using var akış = typeof(Sunucu).Assembly.GetManifestResourceStream("melsania-sema.sql")!;
        return new StreamReader(akış).ReadToEnd();
    }

    /// <summary>&lt;klasör&gt;/&lt;ad&gt;.db dosyasını boş Melsania şemasıyla (ya da verilen şema SQL'iyle) kurar ve
    /// yolunu döner. Varsa önce silinir. Veri düz SQLite INSERT'leriyle doldurulur: tarihler
    /// 'yyyy-MM-dd HH:mm:ss.fff' metni, tutarlar sayı olarak.</summary>
    public static string VeritabaniOlustur(string klasör, string ad, string? şemaSql = null)
    {
        Directory.CreateDirectory(klasör);
        var yol = Path.Combine(klasör, ad + ".db");
        if (File.Exists(yol)) File.Delete(yol);
        using var bağ = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        bağ.Open();
        using var k = bağ.CreateCommand();
        k.CommandText = şemaSql ?? MelsaniaŞeması();
        k.ExecuteNonQuery();
        return yol;
    }
}
