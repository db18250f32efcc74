/*
 * Protects the app PIN with a salted PBKDF2 hash and limits guessing through a failure counter and
 * a last-failure timestamp. All of this state lives in the IGizliDepo under three keys. Belirle
 * writes a fresh record and clears the counters. Doğrula first checks KalanBekleme, then compares
 * hashes, and on a mismatch records the failure. The instance lock only serializes callers that
 * share this object.
 */
using System.Security.Cryptography;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Uygulama PIN'i: gizli depoya 16 baytlık rastgele tuzla birlikte PBKDF2-SHA256
/// (120 000 tur) özetiyle yazılır; düz metin asla kalıcı değildir.
/// Beş yanlışa kadar bekleme yoktur; sonrasında artan süreyle beklenir.
/// </summary>
public sealed class PinServisi
{
    private const string Ad = "pin";
    private const string SayacAd = "pin_yanlis_sayi";
    private const string SonYanlisAd = "pin_son_yanlis";
    private const int TuzBoyut = 16;
    private const int HashBoyut = 32;
    private const int Tur = 120_000;
    /// <summary>Beklemesiz kabul edilen yanlış deneme sayısı.</summary>
    private const int HoşgörüDeneme = 5;
    /// <summary>Ardışık denemeler için bekleme süreleri (dakika).</summary>
    private static readonly int[] BeklemeDk = [1, 5, 15, 60];

    private readonly IGizliDepo _depo;
    private readonly TimeProvider _saat;
    private readonly object _kilit = new();

    public PinServisi(IGizliDepo depo, TimeProvider? saat = null)
    {
        _depo = depo;
        _saat = saat ?? TimeProvider.System;
    }

    public bool PinVar => _depo.Var(Ad);

    /// <summary>0 dönerse deneme anında yapılabilir; pozitifse o kadar beklenmesi gerekir.</summary>
    public TimeSpan KalanBekleme
    {
        get
        {
            lock (_kilit)
            {
                var sayac = YanlisSayi();
                if (sayac <= HoşgörüDeneme)
                {
                    return TimeSpan.Zero;
                }
                // A missing or unparsable timestamp means no wait, even if the counter is high.
                if (!DateTimeOffset.TryParse(_depo.Oku(SonYanlisAd), out var son))
                {
                    return TimeSpan.Zero;
                }
                // With seven failures, 7-5-1 = 1, so the wait is 5 minutes.
                var indeks = Math.Min(sayac - HoşgörüDeneme - 1, BeklemeDk.Length - 1);
                var bekleme = TimeSpan.FromMinutes(BeklemeDk[indeks]);
                var gecen = _saat.GetUtcNow() - son;
                if (gecen < TimeSpan.Zero)
                {
                    return bekleme; // saat geriye alındı
                }
                // Returns only the unused part of the wait. For example, 2 minutes after a
                // 5-minute penalty, 3 minutes remain.
                return gecen >= bekleme ? TimeSpan.Zero : bekleme - gecen;
            }
        }
    }

    public void Belirle(string pin)
    {
        DoğrulaBiçim(pin);
        // A new salt on each call gives the same PIN a different stored record.
        var tuz = RandomNumberGenerator.GetBytes(TuzBoyut);
        var özet = Rfc2898DeriveBytes.Pbkdf2(pin, tuz, Tur, HashAlgorithmName.SHA256, HashBoyut);
        lock (_kilit)
        {
            // Base64 never contains ':', so Doğrula's Split yields exactly two parts.
            _depo.Yaz(Ad, Convert.ToBase64String(tuz) + ":" + Convert.ToBase64String(özet));
            Sıfırla();
        }
    }

    public bool Doğrula(string pin)
    {
        lock (_kilit)
        {
            // The getter takes the same lock again; Monitor allows this re-entry. An attempt made
            // during a wait is rejected without increasing the counter.
            if (KalanBekleme > TimeSpan.Zero)
            {
                return false;
            }
            var kayıt = _depo.Oku(Ad);
            if (string.IsNullOrEmpty(kayıt))
            {
                return false;
            }
            var parçalar = kayıt.Split(':');
            if (parçalar.Length != 2)
            {
                return false;
            }
            var tuz = Convert.FromBase64String(parçalar[0]);
            var beklenen = Convert.FromBase64String(parçalar[1]);
            // The stored hash length is reused, so the derived bytes line up with the stored ones.
            var çıkan = Rfc2898DeriveBytes.Pbkdf2(pin, tuz, Tur, HashAlgorithmName.SHA256, beklenen.Length);
            // FixedTimeEquals takes the same time no matter where the bytes differ.
            if (CryptographicOperations.FixedTimeEquals(çıkan, beklenen))
            {
                Sıfırla();
                return true;
            }
            BaşarısızKaydet();
            return false;
        }
    }

    /// <summary>
    /// A missing, non-numeric or non-positive value counts as zero.
    /// </summary>
    private int YanlisSayi() => int.TryParse(_depo.Oku(SayacAd), out var n) && n > 0 ? n : 0;

    private void BaşarısızKaydet()
    {
        _depo.Yaz(SayacAd, (YanlisSayi() + 1).ToString());
        // The round-trip "O" format is what DateTimeOffset.TryParse reads back in KalanBekleme.
        _depo.Yaz(SonYanlisAd, _saat.GetUtcNow().ToString("O"));
    }

    private void Sıfırla()
    {
        _depo.Sil(SayacAd);
        _depo.Sil(SonYanlisAd);
    }

    private static void DoğrulaBiçim(string pin)
    {
        // char.IsAsciiDigit accepts only '0'–'9', so other Unicode digits are rejected.
        if (pin is null || pin.Length is < 4 or > 12 || !pin.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("PIN 4–12 haneli rakam olmalı.");
        }
    }
}
