/*
 * Checks on Linux that both machine fingerprints come from the same raw ID. The test recomputes
 * the expected hashes itself and compares them with MakineKimligi.Üret and ÜretEski.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Licensing;

/// <summary>MakineKimligi bu işletim sisteminde: v2 ve eski parmak izi aynı ham kimlikten.</summary>
public class MakineKimligiTests
{
    [Fact]
    public void Uret_ve_UretEski_bu_makinenin_kimliginden_kararli_ve_farkli_uretilir()
    {
        // Linux'ta ham kimlik /etc/machine-id (yoksa dbus'unki), bulunamazsa makine ve kullanıcı adı.
        if (!OperatingSystem.IsLinux()) return;
        // The first existing, non-empty file wins. If there is neither, the machine and user names
        // joined by | are used.
        var ham = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }
            .Where(File.Exists).Select(f => File.ReadAllText(f).Trim())
            .FirstOrDefault(x => x.Length > 0) ?? Environment.MachineName + "|" + Environment.UserName;
        // Lowercase hex SHA-256 cut to 32 characters, which is the first 16 bytes.
        string Özet(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant()[..32];

        Assert.Equal("v2-" + Özet(ham + "|sirket-analiz|machine-id-v2"), MakineKimligi.Üret());
        Assert.Equal(Özet(ham + "|" + RuntimeInformation.OSDescription + "|sirket-analiz"), MakineKimligi.ÜretEski());
        Assert.Equal(MakineKimligi.Üret(), MakineKimligi.Üret());
        // [3..] drops the v2- prefix, so the two hashes themselves must differ, since their suffix
        // strings differ.
        Assert.NotEqual(MakineKimligi.Üret()[3..], MakineKimligi.ÜretEski());
    }
}
