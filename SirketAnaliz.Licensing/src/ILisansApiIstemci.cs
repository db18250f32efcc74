/*
 * Server calls for activation, validation and release. Optional public keys can go with activation
 * and validation, validation can carry extra fields, and every call answers with an ApiYanit.
 */
namespace SirketAnaliz.Licensing;

public interface ILisansApiIstemci
{
    Task<ApiYanit> Aktive(string lisansAnahtarı, string makine, string sürüm, string? popPubKeyB64 = null, string? noisePubKeyB64 = null);

    Task<ApiYanit> Doğrula(string lisansAnahtarı, string makine, string sürüm, string? popPubKeyB64 = null, string? noisePubKeyB64 = null, IReadOnlyDictionary<string, object>? ekAlanlar = null);

    Task<ApiYanit> SerbestBırak(string lisansAnahtarı, string makine, string jeton);
}
