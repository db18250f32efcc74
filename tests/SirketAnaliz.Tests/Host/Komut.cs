using System.Globalization;
using SirketAnaliz.Host;

namespace SirketAnaliz.Tests.Host;

/// <summary>Programı komut satırından başlatılmış gibi çalıştırır; çıkış kodu ve ekrana yazdıkları.</summary>
internal static class Komut
{
    public static (int Kod, string Çıktı) Çalıştır(params string[] args)
    {
        // --iptal-tani kültürü tr-TR yapar; test iş parçacığına sızmasın.
        var (önceki, kültür, yazı) = (Console.Out, CultureInfo.CurrentCulture, new StringWriter());
        Console.SetOut(yazı);
        try { return (Program.Main(args).GetAwaiter().GetResult(), yazı.ToString()); }
        finally { Console.SetOut(önceki); CultureInfo.CurrentCulture = kültür; }
    }
}
