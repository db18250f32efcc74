/*
 * Immutable record bundling snapshot status, metadata, progress and error values together.
 */
using SirketAnaliz.Core.Snapshot;

namespace SirketAnaliz.Host.Uygulama;

/// <summary>
/// Equality compares all ten positional members.
/// </summary>
public sealed record SnapshotDurum(
    bool Var,
    bool Bozuk,
    long? BoyutBayt,
    SnapshotMeta? Meta,
    int? GünYaşı,
    bool Eskimiş,
    bool Calisiyor,
    string? IlerlemeMesaj,
    int? IlerlemeYuzde,
    string? Hata);
