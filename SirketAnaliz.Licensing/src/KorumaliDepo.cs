using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace SirketAnaliz.Licensing;

/// <summary>Kök klasör altında, anahtar adı başına bir dosya: &lt;kök&gt;/&lt;anahtar&gt;.bin.</summary>
internal abstract class DosyaGizliDepo : IGizliDepo
{
    private readonly string _kök;

    protected DosyaGizliDepo(string kök) => _kök = kök;

    /// <summary>Açık metni platforma özgü şifreler.</summary>
    protected abstract byte[] Koru(byte[] açık);

    /// <summary>Şifreli içeriği açığa çevirir.</summary>
    protected abstract byte[] Aç(byte[] korumalı);

    /// <summary>
    /// Each key name maps to one file, so a name must be usable as a file name; the same name
    /// always reaches the same file.
    /// </summary>
    private string Yol(string ad) => Path.Combine(_kök, ad + ".bin");

    /// <summary>
    /// The encrypted bytes go through AtomikDosya rather than a direct write.
    /// </summary>
    public void Yaz(string ad, string değer)
        => SirketAnaliz.Core.Ortak.AtomikDosya.YazBaytlar(Yol(ad), Koru(System.Text.Encoding.UTF8.GetBytes(değer)));

    public string? Oku(string ad)
    {
        var yol = Yol(ad);
        if (!File.Exists(yol))
        {
            return null;
        }

        // Any failure to decrypt or decode is treated as a missing value, so callers cannot tell a
        // corrupt file from an absent one.
        try
        {
            return System.Text.Encoding.UTF8.GetString(Aç(File.ReadAllBytes(yol)));
        }
        catch
        {
            // Bozuk ya da farklı makineye ait dosya: olmamış say.
            return null;
        }
    }

    /// <summary>
    /// Only checks that the file exists; a file that fails to decrypt still counts as present here
    /// while Oku returns null for it.
    /// </summary>
    public bool Var(string ad) => File.Exists(Yol(ad));

    public void Sil(string ad)
    {
        var yol = Yol(ad);
        if (File.Exists(yol))
        {
            File.Delete(yol);
        }
    }
}

/// <summary>
/// Windows kalıcı depo: current-user DPAPI.
/// Aynı hesap + aynı makine zorunlu.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiGizliDepo : DosyaGizliDepo
{
    // Entropi: dosyayı başka bir uygulamanın DPAPI üzerinden açmasını güçleştirir.
    private static readonly byte[] Entropi = "sirket-analiz/v1"u8.ToArray();

    public DpapiGizliDepo(string kök) : base(kök)
    {
    }

    protected override byte[] Koru(byte[] açık) =>
        ProtectedData.Protect(açık, Entropi, DataProtectionScope.CurrentUser);

    protected override byte[] Aç(byte[] korumalı) =>
        ProtectedData.Unprotect(korumalı, Entropi, DataProtectionScope.CurrentUser);
}

/// <summary>
/// Windows dışı platformlar ve test için taşınabilir depo. AES-256-GCM; anahtar MakineKimligi'nden türetilir.
/// Saldırgan dosyayı çalıp makine kimliğini bilirse çözebilir — bu yüzden platform olarak güvenli DEĞİLDİR.
/// </summary>
internal sealed class GelistirmeGizliDepo : DosyaGizliDepo
{
    public GelistirmeGizliDepo(string kök) : base(kök)
    {
    }

    /// <summary>
    /// The key is rebuilt on every call from the machine identity, so files written on one machine
    /// cannot be read on another, and a changed identity makes old files unreadable.
    /// </summary>
    private static byte[] Anahtar() =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("dev|" + MakineKimligi.Üret()));

    // Biçim: [12 IV][16 etiket][şifreli].
    protected override byte[] Koru(byte[] açık)
    {
        // A fresh random 12-byte nonce per write keeps GCM from reusing a nonce under the same
        // key.
        var iv = RandomNumberGenerator.GetBytes(12);
        var etiket = new byte[16];
        var şifreli = new byte[açık.Length];
        using var aes = new AesGcm(Anahtar(), 16);
        aes.Encrypt(iv, açık, şifreli, etiket, null);

        // Output is 28 bytes of header plus the ciphertext, which has the plaintext's length; a
        // 10-byte value becomes 38 bytes.
        var çıktı = new byte[12 + 16 + şifreli.Length];
        iv.CopyTo(çıktı, 0);
        etiket.CopyTo(çıktı, 12);
        şifreli.CopyTo(çıktı, 28);
        return çıktı;
    }

    protected override byte[] Aç(byte[] korumalı)
    {
        // Offsets must match Koru: nonce 0..12, tag 12..28, ciphertext from 28; input shorter than
        // 28 bytes throws, and Oku turns that into null.
        ReadOnlySpan<byte> içerik = korumalı;
        var iv = içerik[..12];
        var etiket = içerik[12..28];
        var şifreli = içerik[28..];
        var açık = new byte[şifreli.Length];
        using var aes = new AesGcm(Anahtar(), 16);
        // Decrypt throws if the tag does not match, so altered or foreign files never yield
        // plaintext.
        aes.Decrypt(iv, şifreli, etiket, açık);
        return açık;
    }
}
