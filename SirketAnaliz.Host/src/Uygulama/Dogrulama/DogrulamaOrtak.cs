namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>
/// Doğrulayıcıların ortak parçaları: yıl aralığı, bizim/ham karşılaştırma kapıları ve açık Kapı 3.
/// </summary>
public static class DogrulamaOrtak
{
    /// <summary>Yarı açık yıl aralığı [1 Ocak, ertesi 1 Ocak): 31 Aralık'ın her anı dahil.</summary>
    public static (DateTime Başlangıç, DateTime Bitiş) Yıl(int yıl) => (new DateTime(yıl, 1, 1), new DateTime(yıl + 1, 1, 1));

    /// <summary>
    /// Kanonik (bizim) ve ham DB toplamı kuruşu kuruşuna tutmalı (fark &lt; 0,01). Beklenen = ham,
    /// Bulunan = bizim; sapma ham sıfırsa tanımsız (null).
    /// </summary>
    public static KapiSonuc Tut(string ad, decimal bizim, decimal ham, string birim)
    {
        bool tuttu = Math.Abs(bizim - ham) < 0.01m;
        return new KapiSonuc(tuttu, ad, $"{ad}: bizim {bizim:N2} {birim} {(tuttu ? "=" : "≠")} ham {ham:N2} {birim}",
            ham, bizim, ham == 0 ? null : (double)(Math.Abs(bizim - ham) / Math.Abs(ham)) * 100);
    }

    /// <summary>Sayımlar birebir tutmalı. Ad boşsa kapı "DB-içi çapraz-kontrol" adını alır.</summary>
    public static KapiSonuc TutSayı(string ad, long bizim, long ham)
    {
        if (ad.Length == 0) ad = "DB-içi çapraz-kontrol";
        return new KapiSonuc(bizim == ham, ad, $"{ad}: bizim {bizim:N0} {(bizim == ham ? "=" : "≠")} ham {ham:N0}", ham, bizim);
    }

    /// <summary>Kapı 3 (Melsania ekranı mutabakatı) açık: veri verilmedi, en iyi durum "mutabakat".</summary>
    public static KapiSonuc Kapı3Açık() =>
        new(false, "Melsania mutabakatı", "Melsania ekranı verisi verilmedi (plan: en sonda toplu) — Kapı 3 açık");
}
