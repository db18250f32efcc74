/*
 * Store record of id, name and a flag; record equality compares all three values.
 */
namespace SirketAnaliz.Core.Kanonik;

public sealed record Magaza(int Id, string Ad, bool MağazaMı);
