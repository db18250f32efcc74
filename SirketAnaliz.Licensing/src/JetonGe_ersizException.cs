namespace SirketAnaliz.Licensing;

/// <summary>Jeton var ama gecersiz (imza/aud/typ) — yerel mola zorla (§22.2).</summary>
public sealed class JetonGeçersizException : Exception
{
    /// <summary>
    /// Only a message is taken; there is no overload for an inner exception.
    /// </summary>
    public JetonGeçersizException(string mesaj) : base(mesaj)
    {
    }
}
