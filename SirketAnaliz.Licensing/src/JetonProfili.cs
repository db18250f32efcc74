namespace SirketAnaliz.Licensing;

/// <summary>
/// JWT profilleri — audience ve token tipi.
/// </summary>
public sealed record JetonProfili(string Audience, string TokenType)
{
    /// <summary>
    /// Each profile has its own audience and token type values.
    /// </summary>
    public static readonly JetonProfili Masaustu = new("sa-desktop", "sa-desktop+jwt");
    public static readonly JetonProfili Aktarici = new("sa-relay", "sa-relay+jwt");
}
