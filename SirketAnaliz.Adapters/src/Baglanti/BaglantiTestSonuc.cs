/*
 * Immutable result record pairing a success flag and message with an optional server version that
 * defaults to null.
 */
namespace SirketAnaliz.Adapters.Baglanti;

public sealed record BaglantiTestSonuc(bool Başarılı, string Mesaj, string? SunucuSürümü = null);
