// Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
using System.Text;

namespace SqlSunucu;

internal enum SözcükTürü { Ad, Sayı, Metin, Parametre, Değişken, İşaret }

/// <summary>Bir T-SQL sözcüğü. <see cref="Tırnaklı"/>: [ad] ya da "ad" biçiminde yazılmış ad;
/// <see cref="Unicode"/>: N'..' metni.</summary>
internal sealed record Sözcük(SözcükTürü Tür, string Değer, bool Tırnaklı = false, bool Unicode = false)
{
    public bool Anahtar(string s) => Tür == SözcükTürü.Ad && !Tırnaklı && Değer.Equals(s, StringComparison.OrdinalIgnoreCase);
    public bool AdMı(string s) => Tür == SözcükTürü.Ad && Değer.Equals(s, StringComparison.OrdinalIgnoreCase);
    public bool İşaretMi(string s) => Tür == SözcükTürü.İşaret && Değer == s;
    public override string ToString() => Değer;
}

/// <summary>T-SQL metnini sözcüklere ayırır ve toplu işi cümlelere böler.</summary>
internal static class Sözcükleyici
{
    public static List<Sözcük> Ayır(string s)
    {
        var l = new List<Sözcük>();
        int i = 0;
        char Bak(int k) => k < s.Length ? s[k] : '\0';
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && Bak(i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && Bak(i + 1) == '*')
            {
                var son = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = son < 0 ? s.Length : son + 2;
                continue;
            }
            // Double quotes always delimit an identifier here, as if QUOTED_IDENTIFIER were always
            // ON. SQL Server reads them as string delimiters when it is OFF.
            if (c == '[' || c == '"')
            {
                var (değer, yeni) = Tırnak(s, i, c == '[' ? ']' : '"');
                l.Add(new Sözcük(SözcükTürü.Ad, değer, Tırnaklı: true)); i = yeni; continue;
            }
            if ((c == 'N' || c == 'n') && Bak(i + 1) == '\'')
            {
                var (değer, yeni) = Tırnak(s, i + 1, '\'');
                l.Add(new Sözcük(SözcükTürü.Metin, değer, Unicode: true)); i = yeni; continue;
            }
            if (c == '\'')
            {
                var (değer, yeni) = Tırnak(s, i, '\'');
                l.Add(new Sözcük(SözcükTürü.Metin, değer)); i = yeni; continue;
            }
            if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(Bak(i + 1))))
            {
                int b = i;
                while (char.IsAsciiDigit(Bak(i)) || Bak(i) == '.') i++;
                if ((Bak(i) == 'e' || Bak(i) == 'E') && (char.IsAsciiDigit(Bak(i + 1)) || ((Bak(i + 1) is '+' or '-') && char.IsAsciiDigit(Bak(i + 2)))))
                {
                    i += 2;
                    while (char.IsAsciiDigit(Bak(i))) i++;
                }
                l.Add(new Sözcük(SözcükTürü.Sayı, s[b..i])); continue;
            }
            if (c == '@')
            {
                int b = i;
                i += Bak(i + 1) == '@' ? 2 : 1;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#' or '@')) i++;
                l.Add(new Sözcük(s[b..].StartsWith("@@") ? SözcükTürü.Değişken : SözcükTürü.Parametre, s[b..i])); continue;
            }
            if (char.IsLetter(c) || c is '_' or '#')
            {
                int b = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#' or '@')) i++;
                l.Add(new Sözcük(SözcükTürü.Ad, s[b..i])); continue;
            }
            var iki = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (iki is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||")
            {
                l.Add(new Sözcük(SözcükTürü.İşaret, iki)); i += 2; continue;
            }
            l.Add(new Sözcük(SözcükTürü.İşaret, c.ToString())); i++;
        }
        return l;
    }

    private static (string Değer, int Son) Tırnak(string s, int i, char kapanış)
    {
        var sb = new StringBuilder();
        for (i++; i < s.Length; i++)
        {
            if (s[i] != kapanış) { sb.Append(s[i]); continue; }
            if (i + 1 < s.Length && s[i + 1] == kapanış) { sb.Append(kapanış); i++; continue; }
            return (sb.ToString(), i + 1);
        }
        throw new TdsHata(105, $"Unclosed quotation mark after the character string '{sb}'.");
    }

    /// <summary>Toplu işi cümlelere böler: derinlik 0'daki ';' ile, ayrıca bir SET cümlesi
    /// ardından gelen SELECT/SET/INSERT/UPDATE/DELETE ile biter (T-SQL ';' istemez).</summary>
    public static List<List<Sözcük>> Böl(List<Sözcük> t)
    {
        var cümleler = new List<List<Sözcük>>();
        var şimdiki = new List<Sözcük>();
        int derinlik = 0;
        foreach (var s in t)
        {
            if (s.İşaretMi("(")) derinlik++;
            else if (s.İşaretMi(")")) derinlik--;
            // Without ';', only a SET statement is ended by a following keyword, so SELECT 1
            // SELECT 2 stays one statement here, whereas SQL Server runs two.
            bool yeniCümle = derinlik == 0 && şimdiki.Count > 0 && şimdiki[0].Anahtar("SET")
                && (s.Anahtar("SELECT") || s.Anahtar("SET") || s.Anahtar("INSERT") || s.Anahtar("UPDATE") || s.Anahtar("DELETE"));
            if (yeniCümle || (derinlik == 0 && s.İşaretMi(";")))
            {
                if (şimdiki.Count > 0) cümleler.Add(şimdiki);
                şimdiki = new List<Sözcük>();
                if (s.İşaretMi(";")) continue;
            }
            şimdiki.Add(s);
        }
        if (şimdiki.Count > 0) cümleler.Add(şimdiki);
        return cümleler;
    }

    /// <summary>t[aç] '(' ise eşleşen ')' konumu (yoksa t.Count).</summary>
    public static int Kapanış(List<Sözcük> t, int aç)
    {
        int d = 0;
        for (int i = aç; i < t.Count; i++)
        {
            if (t[i].İşaretMi("(")) d++;
            else if (t[i].İşaretMi(")") && --d == 0) return i;
        }
        return t.Count;
    }
}

/// <summary>İstemciye ERROR belirteci olarak gidecek hata (SQL Server numarası ve sınıfı ile).</summary>
internal sealed class TdsHata(int numara, string mesaj, byte sınıf = 16, byte durum = 1) : Exception(mesaj)
{
    public int Numara { get; } = numara;
    public byte Sınıf { get; } = sınıf;
    public byte Durum { get; } = durum;
}
