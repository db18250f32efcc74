/*
 * Gives tests a TimeProvider whose UTC now is whatever they last assigned to Şimdi.
 */
namespace SirketAnaliz.Tests.Licensing;

/// <summary>Testin elle ilerlettiği saat.</summary>
public sealed class SabitSaat(DateTimeOffset şimdi) : TimeProvider
{
    public DateTimeOffset Şimdi { get; set; } = şimdi;
    public override DateTimeOffset GetUtcNow() => Şimdi;
}
