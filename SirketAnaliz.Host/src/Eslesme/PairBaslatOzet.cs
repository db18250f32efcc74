namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// Açılan eşleşme oturumunun QR'a girecek değerleri (aktarıcıdan ve prologue ön hazırlığından).
/// </summary>
public sealed record PairBaslatOzet(long OturumId, string KodKisa, string KodGizliB64Url, string PubDukkanB64,
    int ExpiresInSn, long BlokZamani, long LicenseId, string LicenseMachineId, string ShopId);
