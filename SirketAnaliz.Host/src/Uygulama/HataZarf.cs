namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Kullanıcıya gösterilecek hata: kısa kod, sade Türkçe mesaj, ton ve tekrar denenebilir mi
/// (<see cref="HataCevirici"/> üretir).
/// </summary>
public sealed record HataZarf(string Kod, string Mesaj, HataTonu Ton = HataTonu.Hata, bool TekrarDenenebilir = false);
