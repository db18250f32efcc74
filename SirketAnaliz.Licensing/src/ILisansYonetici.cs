/*
 * Contract for the local license manager: offline status reading, online activation, validation
 * and release, plus access to the stored tokens and update details.
 */
namespace SirketAnaliz.Licensing;

public interface ILisansYonetici
{
    bool AktivasyonGerekliMi { get; }
    LisansBilgi DurumOku();
    Task<LisansBilgi> Aktive(string lisansAnahtarı, string sürüm);
    Task<LisansBilgi> Doğrula(string sürüm, IReadOnlyDictionary<string, object>? saglik = null);
    Task<LisansBilgi> SerbestBırak(string sürüm);
    string RelayJetonuOku();
    string MasaustuJetonuOku();
    GuncellemeBilgi? GuncellemeBilgisiniOku();
}
