/*
 * Builds stable machine identifiers from a platform identifier, hashed with SHA-256 and cached for
 * the lifetime of the process. Üret gives the current form with a "v2-" prefix. ÜretEski gives the
 * legacy form, which also mixes in the OS description, so it changes when that description
 * changes. When no platform identifier can be read, both fall back to the machine name plus the
 * user name.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SirketAnaliz.Licensing;

public static class MakineKimligi
{
    /// <summary>
    /// Per-process caches. The first call computes the value and later calls return it, so changes
    /// to the machine during the run are not noticed.
    /// </summary>
    private static string? _önbellek;
    private static string? _eskiÖnbellek;

    public static string Üret()
    {
        if (_önbellek is not null)
        {
            return _önbellek;
        }

        var ham = HamKimlik();
        var özet = SHA256.HashData(Encoding.UTF8.GetBytes(ham + "|sirket-analiz|machine-id-v2"));
        // The result is "v2-" plus the first 32 lowercase hex characters of the digest, 35
        // characters in all.
        _önbellek = "v2-" + Convert.ToHexString(özet).ToLowerInvariant().Substring(0, 32);
        return _önbellek;
    }

    public static string ÜretEski()
    {
        if (_eskiÖnbellek is not null)
        {
            return _eskiÖnbellek;
        }

        var ham = HamKimlik();
        var işletimSistemi = RuntimeInformation.OSDescription;
        // Thirty-two lowercase hex characters with no prefix. Because the OS description is hashed
        // in, an OS update can change this ID.
        _eskiÖnbellek = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(ham + "|" + işletimSistemi + "|sirket-analiz")))
            .ToLowerInvariant()
            .Substring(0, 32);
        return _eskiÖnbellek;
    }

    /// <summary>
    /// Reads the Windows registry MachineGuid, the macOS IOPlatformUUID from ioreg, or a Linux
    /// machine-id file. Any exception or empty result falls through to machine name plus user name,
    /// so the ID then differs per signed-in user.
    /// </summary>
    private static string HamKimlik()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var anahtar = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                if (anahtar?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    return guid;
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                foreach (var satır in KomutÇalıştır("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice").Split('\n'))
                {
                    if (!satır.Contains("IOPlatformUUID"))
                    {
                        continue;
                    }

                    // Takes the text between the first quote after '=' and the last quote on the
                    // line. For example, "IOPlatformUUID" = "ABC" gives ABC.
                    var baş = satır.IndexOf('"', satır.IndexOf('=') + 1);
                    var son = satır.LastIndexOf('"');
                    if (baş > 0 && son > baş)
                    {
                        return satır.Substring(baş + 1, son - baş - 1);
                    }
                }
            }
            else if (OperatingSystem.IsLinux())
            {
                // The first file that exists and is non-empty after trimming wins.
                foreach (var yol in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(yol))
                    {
                        var içerik = File.ReadAllText(yol).Trim();
                        if (içerik.Length > 0)
                        {
                            return içerik;
                        }
                    }
                }
            }
        }
        catch
        {
        }

        return Environment.MachineName + "|" + Environment.UserName;
    }

    /// <summary>
    /// Reads all of stdout before waiting, so the three-second wait only starts once output has
    /// ended. The exit code is not checked.
    /// </summary>
    private static string KomutÇalıştır(string dosya, string arg)
    {
        var bilgi = new ProcessStartInfo(dosya, arg)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var süreç = Process.Start(bilgi)!;
        var çıktı = süreç.StandardOutput.ReadToEnd();
        süreç.WaitForExit(3000);
        return çıktı;
    }
}
