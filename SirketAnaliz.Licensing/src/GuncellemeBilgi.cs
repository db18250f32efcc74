/*
 * Immutable update-check record, compared by value across all fields.
 */
namespace SirketAnaliz.Licensing;

/// <summary>
/// Sha256 is optional and MandatoryAfter is nullable.
/// </summary>
public sealed record GuncellemeBilgi(
    string Channel,
    DateTimeOffset KontrolEdildi,
    string LatestDesktopVersion,
    string FeedBaseUrl,
    string MinAllowedDesktop,
    string RecommendedBelowDesktop,
    DateTimeOffset? MandatoryAfter,
    string Sha256 = "");
