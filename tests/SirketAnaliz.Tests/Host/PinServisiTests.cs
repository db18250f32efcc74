/*
 * Checks PIN lockout with a settable clock: ElSaati returns whatever Şimdi holds, so the tests
 * move time forward or back without waiting. Each test gets a fresh temporary folder for the
 * secret store, and Dispose deletes it.
 */
using SirketAnaliz.Host.Uygulama;
using SirketAnaliz.Licensing;

namespace SirketAnaliz.Tests.Host;

public class PinServisiTests : IDisposable
{
    private sealed class ElSaati : TimeProvider
    {
        public DateTimeOffset Şimdi = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Şimdi;
    }

    private readonly string _klasör = Directory.CreateTempSubdirectory("pin").FullName;
    public void Dispose() => Directory.Delete(_klasör, true);

    [Fact]
    public void Bes_yanlis_beklemesiz_sonra_1_5_15_60_dakika_beklenir_dogru_pin_sayaci_sifirlar()
    {
        var saat = new ElSaati();
        var pin = new PinServisi(GizliDepoFabrika.Oluştur(_klasör), saat);
        pin.Belirle("4821");
        // The first five wrong PINs cost nothing; the wait starts with the sixth.
        for (int i = 0; i < 5; i++) Assert.False(pin.Doğrula("0000"));
        Assert.Equal(TimeSpan.Zero, pin.KalanBekleme);

        // Failures six to ten wait 1, 5, 15, 60 and again 60 minutes, so the wait stops growing at
        // 60.
        foreach (var dk in new[] { 1, 5, 15, 60, 60 })
        {
            Assert.False(pin.Doğrula("0000"));
            Assert.Equal(TimeSpan.FromMinutes(dk), pin.KalanBekleme);
            // Bekleme sürerken doğru PIN de reddedilir ve yanlış sayılmaz.
            Assert.False(pin.Doğrula("4821"));
            // Moving the clock by exactly the wait clears it, so the next attempt is evaluated.
            saat.Şimdi += TimeSpan.FromMinutes(dk);
        }
        Assert.True(pin.Doğrula("4821"));
        // After a correct PIN the counter is back at zero, so a single wrong PIN brings no wait.
        Assert.False(pin.Doğrula("0000"));
        Assert.Equal(TimeSpan.Zero, pin.KalanBekleme);
    }

    [Fact]
    public void Geriye_alinan_saat_tam_beklemeyi_yeniden_baslatir()
    {
        var saat = new ElSaati();
        var pin = new PinServisi(GizliDepoFabrika.Oluştur(_klasör), saat);
        pin.Belirle("4821");
        for (int i = 0; i < 6; i++) pin.Doğrula("0000");
        // With the clock set back an hour after the sixth failure, the remaining wait is the full
        // 1 minute, not 61.
        saat.Şimdi -= TimeSpan.FromHours(1);
        Assert.Equal(TimeSpan.FromMinutes(1), pin.KalanBekleme);
    }

    [Theory]
    [InlineData("123")]
    [InlineData("1234567890123")]
    [InlineData("12a4")]
    [InlineData("١٢٣٤")]
    public void Yalniz_4_12_haneli_ascii_rakam_kabul_edilir(string pin)
        => Assert.Throws<ArgumentException>(() => new PinServisi(GizliDepoFabrika.Oluştur(_klasör)).Belirle(pin));
}
