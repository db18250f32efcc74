// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
namespace SqlSunucu;

/// <summary>Komut satırı: <c>--klasor=DIR --sifre=PASS [--port=N] [--olustur=AD1,AD2]</c>.
/// --olustur adı geçen veritabanlarını boş Melsania şemasıyla kurar (var olanı siler). Ctrl+C ile durur.</summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        var a = args.Select(x => x.Split('=', 2)).Where(p => p.Length == 2 && p[0].StartsWith("--"))
            .ToDictionary(p => p[0][2..], p => p[1], StringComparer.OrdinalIgnoreCase);
        if (!a.TryGetValue("klasor", out var klasör) || !a.TryGetValue("sifre", out var şifre))
        {
            Console.Error.WriteLine("Kullanım: SqlSunucu --klasor=DIR --sifre=PASS [--port=N] [--olustur=AD1,AD2]");
            return 2;
        }
        foreach (var ad in (a.GetValueOrDefault("olustur") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Console.WriteLine("Oluşturuldu: " + Sunucu.VeritabaniOlustur(klasör, ad));

        using var sunucu = new Sunucu(klasör, şifre, int.Parse(a.GetValueOrDefault("port") ?? "0"));
        Console.WriteLine($"SqlSunucu (SQL Server stand-in) 127.0.0.1,{sunucu.Port} dinliyor; klasör: {sunucu.Klasör}");
        Console.WriteLine($"Port: {sunucu.Port}");
        var bitti = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; bitti.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => bitti.Set();
        bitti.Wait();
        return 0;
    }
}
