/*
 * Keeps reports keyed by their metadata Id and lists their metadata sorted by Id, either all of
 * them or only one tier.
 */
namespace SirketAnaliz.Core.Raporlama;

public sealed class RaporRegistry
{
    private readonly Dictionary<string, IRapor> _raporlar = new(StringComparer.OrdinalIgnoreCase);

    public void Kaydet(IRapor rapor)
    {
        // Keys compare case-insensitively, so registering "ciro" after "Ciro" also throws.
        if (!_raporlar.TryAdd(rapor.Metadata.Id, rapor))
            throw new InvalidOperationException($"Rapor Id '{rapor.Metadata.Id}' zaten kayıtlı. Id benzersiz olmalı.");
    }

    /// <summary>
    /// An unknown id yields null.
    /// </summary>
    public IRapor? Bul(string id) => _raporlar.GetValueOrDefault(id);

    public IReadOnlyList<RaporMetadata> Hepsi() =>
        _raporlar.Values.Select(r => r.Metadata).OrderBy(m => m.Id).ToList();

    public IReadOnlyList<RaporMetadata> TierFiltre(RaporTier tier) =>
        _raporlar.Values.Select(r => r.Metadata).Where(m => m.Tier == tier).OrderBy(m => m.Id).ToList();
}
