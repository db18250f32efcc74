/*
 * Desktop update fields kept as plain strings, with MandatoryAfter and Sha256 required.
 */
namespace SirketAnaliz.Licensing;

public sealed record GuncellemeYuzeyDesktop(
    string Latest,
    string FeedBaseUrl,
    string MinAllowed,
    string RecommendedBelow,
    string MandatoryAfter,
    string Sha256);
