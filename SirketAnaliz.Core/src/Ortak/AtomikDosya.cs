/*
 * Writes or moves files with retries. Content goes to a temporary file named after the target plus
 * the process and thread id, is flushed to disk, and is then moved over the target. Both
 * operations create the target folder first. Each tries up to four times, pausing 50, 150 and 350
 * ms between attempts, then throws an IOException that wraps the last error.
 */
namespace SirketAnaliz.Core.Ortak;

public static class AtomikDosya
{
    /// <summary>
    /// Three waits give four attempts: the loops run while i ≤ Length and do not sleep after the
    /// final try.
    /// </summary>
    private static readonly int[] Bekleme = { 50, 150, 350 };

    public static void Yaz(string yol, string içerik)
    {
        YazBaytlar(yol, System.Text.Encoding.UTF8.GetBytes(içerik));
    }

    public static void YazBaytlar(string yol, byte[] içerik)
    {
        // Putting the process and thread id in the name keeps concurrent writers from sharing one
        // temporary file.
        string gecici = $"{yol}.{System.Environment.ProcessId}-{System.Environment.CurrentManagedThreadId}.yazim.tmp";
        string? klasor = System.IO.Path.GetDirectoryName(yol);
        System.Exception? son = null;
        for (int i = 0; i <= Bekleme.Length; i++)
        {
            try
            {
                if (!string.IsNullOrEmpty(klasor))
                    System.IO.Directory.CreateDirectory(klasor);
                using (var akim = new System.IO.FileStream(gecici, System.IO.FileMode.Create,
                           System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    akim.Write(içerik, 0, içerik.Length);
                    akim.Flush(true); // fsync — içerik diske inmeden devam etme
                }
                System.IO.File.Move(gecici, yol, overwrite: true);
                return;
            }
            catch (System.Exception e)
            {
                son = e;
                // A failed attempt removes its partial temporary file; any cleanup error is
                // swallowed so the retry still happens.
                try { if (System.IO.File.Exists(gecici)) System.IO.File.Delete(gecici); } catch { }
                if (i < Bekleme.Length) System.Threading.Thread.Sleep(Bekleme[i]);
            }
        }
        throw new System.IO.IOException($"Atomik yazım başarısız ({Bekleme.Length + 1} deneme): {yol}", son);
    }

    public static void Taşı(string kaynak, string hedef)
    {
        string? hedefKlasor = System.IO.Path.GetDirectoryName(hedef);
        System.Exception? son = null;
        for (int i = 0; i <= Bekleme.Length; i++)
        {
            try
            {
                if (!string.IsNullOrEmpty(hedefKlasor))
                    System.IO.Directory.CreateDirectory(hedefKlasor);
                System.IO.File.Move(kaynak, hedef, overwrite: true);
                return;
            }
            catch (System.Exception e)
            {
                son = e;
                if (i < Bekleme.Length) System.Threading.Thread.Sleep(Bekleme[i]);
            }
        }
        throw new System.IO.IOException($"Atomik taşıma başarısız ({Bekleme.Length + 1} deneme): {kaynak} → {hedef}", son);
    }
}
