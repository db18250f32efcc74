/*
 * Contract for checking and preparing updates, and for exposing the status last reported.
 */
namespace SirketAnaliz.Licensing;

public interface IGuncellemeServisi
{
    Task<GuncellemeDurum> KontrolEt(CancellationToken ct = default);
    Task<GuncellemeDurum> IndirHazirla(CancellationToken ct = default);
    GuncellemeDurum SonDurum { get; }
}
