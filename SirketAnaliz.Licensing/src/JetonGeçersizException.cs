namespace SirketAnaliz.Licensing;

/// <summary>Jeton var ama gecersiz (imza/aud/typ) — yerel mola zorla.</summary>
public sealed class JetonGeçersizException : Exception
{
    /// <summary>
    /// Only a message is taken; there is no overload for an inner exception.
    /// </summary>
    public JetonGeçersizException(string mesaj) : base(mesaj)
    {
    }
}
