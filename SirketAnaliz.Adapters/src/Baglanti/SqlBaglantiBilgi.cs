namespace SirketAnaliz.Adapters.Baglanti;

/// <summary>
/// SQL sunucusu bağlantı bilgilerini tek bir kayıtta toplar.
/// </summary>
public sealed record SqlBaglantiBilgi(
    string Sunucu,
    string Veritabani,
    string Kullanici,
    string Sifre,
    bool Sifrele = true,
    bool SertifikayaGuven = true);
