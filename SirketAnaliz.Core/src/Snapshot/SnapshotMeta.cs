/*
 * Immutable positional record of five values, compared by value rather than reference.
 */
namespace SirketAnaliz.Core.Snapshot;

public sealed record SnapshotMeta(
    int       SemaSurum,
    string    Erp,
    string    DbKimlik,
    int       Yil,
    DateTime  AlindiUtc);
