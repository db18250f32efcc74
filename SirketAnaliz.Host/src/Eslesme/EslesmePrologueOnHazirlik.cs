namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// Eşleşme başlamadan bilinen prologue alanları: lisans, makine ve dükkan kimliği, kurulum.
/// </summary>
public sealed record EslesmePrologueOnHazirlik(long LicenseId, string LicenseMachineId, string ShopId,
    string ShopName, string InstallId);
