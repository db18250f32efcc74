// Stand-in for the Noise.NET library (the Noise namespace), written from the Noise Protocol
// Framework specification (revision 34) for this project's tests and tries.

using System.Security.Cryptography;

namespace Noise;

/// <summary>The pair of CipherStates that Split() returns (spec section 5.2), for transport
/// messages after the handshake: each message is the payload encrypted with empty associated
/// data, followed by a 16-byte tag.</summary>
public sealed class Transport : IDisposable
{
    private readonly CipherState _send;
    private readonly CipherState _receive;
    private bool _disposed;

    internal Transport(CipherState send, CipherState receive)
    {
        _send = send;
        _receive = receive;
    }

    /// <summary>Encrypts <paramref name="payload"/> into <paramref name="messageBuffer"/>.</summary>
    /// <returns>The bytes written: the payload length plus 16.</returns>
    /// <exception cref="ArgumentException">The message would exceed 65535 bytes or does not fit
    /// in <paramref name="messageBuffer"/>.</exception>
    public int WriteMessage(ReadOnlySpan<byte> payload, Span<byte> messageBuffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int size = payload.Length + CipherState.TagLength;
        if (size > Protocol.MaxMessageLength)
            throw new ArgumentException("Noise message must not exceed 65535 bytes.", nameof(payload));
        if (size > messageBuffer.Length)
            throw new ArgumentException("Message buffer is too small.", nameof(messageBuffer));
        return _send.EncryptWithAd(ReadOnlySpan<byte>.Empty, payload, messageBuffer);
    }

    /// <summary>Decrypts <paramref name="message"/> into <paramref name="payloadBuffer"/>.</summary>
    /// <returns>The payload bytes written: the message length minus 16.</returns>
    /// <exception cref="CryptographicException">The message does not authenticate.</exception>
    /// <exception cref="ArgumentException">The message is shorter than 16 or longer than 65535
    /// bytes, or its payload does not fit in <paramref name="payloadBuffer"/>.</exception>
    public int ReadMessage(ReadOnlySpan<byte> message, Span<byte> payloadBuffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (message.Length > Protocol.MaxMessageLength)
            throw new ArgumentException("Noise message must not exceed 65535 bytes.", nameof(message));
        if (message.Length < CipherState.TagLength)
            throw new ArgumentException("Message is too short.", nameof(message));
        if (message.Length - CipherState.TagLength > payloadBuffer.Length)
            throw new ArgumentException("Payload buffer is too small.", nameof(payloadBuffer));
        return _receive.DecryptWithAd(ReadOnlySpan<byte>.Empty, message, payloadBuffer);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _send.Dispose();
        _receive.Dispose();
    }
}
