// Stand-in for the Noise.NET library (the Noise namespace), written from the Noise Protocol
// Framework specification (revision 34) for this project's tests and tries.

using System.Security.Cryptography;

namespace Noise;

/// <summary>The HandshakeState of spec section 5.3 for one party. Messages alternate, the
/// initiator writing first; the call that handles the last message of the pattern returns the
/// handshake hash and the <see cref="Transport"/>. Any failure (a decryption that does not
/// authenticate, a bad DH input) ends the handshake: later calls throw.</summary>
public sealed class HandshakeState : IDisposable
{
    private readonly HandshakePattern _pattern;
    private readonly bool _initiator;
    private readonly SymmetricState _state;
    private readonly byte[]? _s;
    private readonly byte[]? _sPublic;
    private byte[]? _e;
    private byte[]? _ePublic;
    private byte[]? _rs;
    private byte[]? _re;
    private int _next;
    private bool _failed;
    private bool _disposed;

    /// <summary>For known-answer tests only: the ephemeral private key to use instead of a
    /// fresh one from GENERATE_KEYPAIR().</summary>
    internal byte[]? FixedEphemeral { get; set; }

    internal HandshakeState(Protocol protocol, bool initiator, ReadOnlySpan<byte> prologue,
        byte[]? s, byte[]? rs)
    {
        _pattern = protocol.Pattern;
        _initiator = initiator;
        _state = new SymmetricState(protocol.Name);
        _state.MixHash(prologue);
        if (s is not null)
        {
            _s = (byte[])s.Clone();
            _sPublic = Curve25519.PublicKey(_s);
        }
        _rs = (byte[]?)rs?.Clone();

        // Pre-message public keys, the initiator's first (spec section 5.3, Initialize()).
        if (_pattern.InitiatorPreStatic)
            _state.MixHash(initiator ? _sPublic : _rs);
        if (_pattern.ResponderPreStatic)
            _state.MixHash(initiator ? _rs : _sPublic);
    }

    /// <summary>The remote party's static public key: empty until it is known (from the
    /// pre-message in IK for the initiator, or once the message carrying it was read).</summary>
    public ReadOnlySpan<byte> RemoteStaticPublicKey
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _rs;
        }
    }

    /// <summary>WriteMessage(payload, message_buffer) of spec section 5.3.</summary>
    /// <returns>The bytes written to <paramref name="messageBuffer"/>, and once this message
    /// completes the handshake, the handshake hash and the transport (otherwise null).</returns>
    /// <exception cref="InvalidOperationException">It is not this party's turn to write, or the
    /// handshake has completed or failed.</exception>
    /// <exception cref="ArgumentException">The message would exceed 65535 bytes or does not fit
    /// in <paramref name="messageBuffer"/>.</exception>
    public (int BytesWritten, byte[]? HandshakeHash, Transport? Transport) WriteMessage(
        ReadOnlySpan<byte> payload, Span<byte> messageBuffer)
    {
        var tokens = NextMessage(write: true);
        int size = payload.Length + Overhead(tokens);
        if (size > Protocol.MaxMessageLength)
            throw new ArgumentException("Noise message must not exceed 65535 bytes.", nameof(payload));
        if (size > messageBuffer.Length)
            throw new ArgumentException("Message buffer is too small.", nameof(messageBuffer));

        try
        {
            int at = 0;
            foreach (var token in tokens)
            {
                switch (token)
                {
                    case Token.E:
                        _e = FixedEphemeral ?? Curve25519.GeneratePrivateKey();
                        FixedEphemeral = null;
                        _ePublic = Curve25519.PublicKey(_e);
                        _ePublic.CopyTo(messageBuffer[at..]);
                        at += _ePublic.Length;
                        _state.MixHash(_ePublic);
                        break;
                    case Token.S:
                        at += _state.EncryptAndHash(_sPublic, messageBuffer[at..]);
                        break;
                    default:
                        MixDh(token);
                        break;
                }
            }
            at += _state.EncryptAndHash(payload, messageBuffer[at..]);
            var (hash, transport) = Advance();
            return (at, hash, transport);
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    /// <summary>ReadMessage(message, payload_buffer) of spec section 5.3.</summary>
    /// <returns>The payload bytes written to <paramref name="payloadBuffer"/>, and once this
    /// message completes the handshake, the handshake hash and the transport (otherwise null).</returns>
    /// <exception cref="CryptographicException">A ciphertext in the message does not
    /// authenticate (e.g. the prologues differ or the message was altered), or a DH input is
    /// invalid.</exception>
    /// <exception cref="InvalidOperationException">It is not this party's turn to read, or the
    /// handshake has completed or failed.</exception>
    /// <exception cref="ArgumentException">The message is too short or too long, or its payload
    /// does not fit in <paramref name="payloadBuffer"/>.</exception>
    public (int BytesRead, byte[]? HandshakeHash, Transport? Transport) ReadMessage(
        ReadOnlySpan<byte> message, Span<byte> payloadBuffer)
    {
        var tokens = NextMessage(write: false);
        if (message.Length > Protocol.MaxMessageLength)
            throw new ArgumentException("Noise message must not exceed 65535 bytes.", nameof(message));
        int overhead = Overhead(tokens);
        if (message.Length < overhead)
            throw new ArgumentException("Message is too short.", nameof(message));
        if (message.Length - overhead > payloadBuffer.Length)
            throw new ArgumentException("Payload buffer is too small.", nameof(payloadBuffer));

        try
        {
            int at = 0;
            foreach (var token in tokens)
            {
                switch (token)
                {
                    case Token.E:
                        _re = message.Slice(at, Curve25519.KeyLength).ToArray();
                        at += Curve25519.KeyLength;
                        _state.MixHash(_re);
                        break;
                    case Token.S:
                        int length = Curve25519.KeyLength + (_state.HasKey ? CipherState.TagLength : 0);
                        var rs = new byte[Curve25519.KeyLength];
                        _state.DecryptAndHash(message.Slice(at, length), rs);
                        at += length;
                        _rs = rs;
                        break;
                    default:
                        MixDh(token);
                        break;
                }
            }
            int read = _state.DecryptAndHash(message[at..], payloadBuffer);
            var (hash, transport) = Advance();
            return (read, hash, transport);
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    /// <summary>The tokens of the next message, after checking that it is this party's turn to
    /// write (or read) it.</summary>
    private Token[] NextMessage(bool write)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_failed)
            throw new InvalidOperationException("The handshake has failed.");
        if (_next >= _pattern.Messages.Length)
            throw new InvalidOperationException("The handshake has already been completed.");
        bool initiatorsTurn = _next % 2 == 0;
        if ((initiatorsTurn == _initiator) != write)
            throw new InvalidOperationException(write
                ? "Unexpected call to WriteMessage (should be ReadMessage)."
                : "Unexpected call to ReadMessage (should be WriteMessage).");
        return _pattern.Messages[_next];
    }

    /// <summary>Bytes a message adds to its payload: public keys and authentication tags.</summary>
    private int Overhead(Token[] tokens)
    {
        bool hasKey = _state.HasKey;
        int overhead = 0;
        foreach (var token in tokens)
        {
            if (token == Token.E)
                overhead += Curve25519.KeyLength;
            else if (token == Token.S)
                overhead += Curve25519.KeyLength + (hasKey ? CipherState.TagLength : 0);
            else
                hasKey = true;      // every DH token calls MixKey()
        }
        return overhead + (hasKey ? CipherState.TagLength : 0);
    }

    /// <summary>The DH tokens: MixKey(DH(...)) with the keys the token and the role name.</summary>
    private void MixDh(Token token)
    {
        var (local, remote) = token switch
        {
            Token.EE => (_e, _re),
            Token.SS => (_s, _rs),
            Token.ES => _initiator ? (_e, _rs) : (_s, _re),
            Token.SE => _initiator ? (_s, _re) : (_e, _rs),
            _ => throw new InvalidOperationException($"Not a DH token: {token}"),
        };
        if (local is null || remote is null)
            throw new InvalidOperationException($"A key for the {token} token is missing.");
        var shared = Curve25519.Dh(local, remote);
        _state.MixKey(shared);
        CryptographicOperations.ZeroMemory(shared);
    }

    /// <summary>Moves past the message just handled; after the last one, Split().</summary>
    private (byte[]? Hash, Transport? Transport) Advance()
    {
        _next++;
        if (_next < _pattern.Messages.Length)
            return (null, null);
        var hash = _state.HandshakeHash;
        var (c1, c2) = _state.Split();
        _state.Dispose();
        ClearEphemeral();
        return (hash, _initiator ? new Transport(c1, c2) : new Transport(c2, c1));
    }

    private void ClearEphemeral()
    {
        if (_e is not null)
            CryptographicOperations.ZeroMemory(_e);
        _e = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _state.Dispose();
        ClearEphemeral();
        if (_s is not null)
            CryptographicOperations.ZeroMemory(_s);
    }
}
