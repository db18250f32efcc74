/*
 * Declares a three-member enum in the licensing namespace.
 */
namespace SirketAnaliz.Licensing;

public enum SurumDurumu
{
    /// <summary>
    /// Guncel is zero, so it is this enum's default value.
    /// </summary>
    Guncel,
    GuncellemeOnerilir,
    SertKilit
}
