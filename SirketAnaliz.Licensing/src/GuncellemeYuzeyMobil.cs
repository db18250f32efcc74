/*
 * Mobile counterpart with only four string fields and no feed URL or hash.
 */
namespace SirketAnaliz.Licensing;

public sealed record GuncellemeYuzeyMobil(string Latest, string MinAllowed, string RecommendedBelow, string MandatoryAfter);
