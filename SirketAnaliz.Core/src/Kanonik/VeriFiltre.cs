/*
 * Date range plus an optional store-id list that defaults to null and a KDV flag that defaults to
 * false.
 */
namespace SirketAnaliz.Core.Kanonik;

public sealed record VeriFiltre(
    DateTime Başlangıç,
    DateTime Bitiş,
    IReadOnlyList<int>? MağazaIdleri = null,
    bool KdvDahil = false);
