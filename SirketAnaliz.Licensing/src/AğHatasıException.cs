/*
 * Exception that carries only a message, with no inner exception or extra data.
 */
namespace SirketAnaliz.Licensing;

public sealed class AğHatasıException : Exception
{
    public AğHatasıException(string mesaj) : base(mesaj)
    {
    }
}
