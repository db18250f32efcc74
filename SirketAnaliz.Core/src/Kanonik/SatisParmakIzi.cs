/*
 * Pairs an id with a hash; two values are equal only when both the id and the hash match.
 */
namespace SirketAnaliz.Core.Kanonik;

public readonly record struct SatisParmakIzi(long Id, long Hash);
