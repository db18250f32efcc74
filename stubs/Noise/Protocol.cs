// Stand-in for the Noise.NET library (the Noise namespace), written from the Noise Protocol
// Framework specification (revision 34) for this project's tests and tries.

namespace Noise;

/// <summary>A concrete Noise protocol: handshake pattern XX or IK with DH 25519, cipher ChaChaPoly
/// and hash SHA256 (the only ones this stand-in implements).</summary>
public sealed class Protocol
{
    /// <summary>Largest Noise message, in bytes (spec section 3).</summary>
    internal const int MaxMessageLength = 65535;

    private Protocol(HandshakePattern pattern, string name)
    {
        Pattern = pattern;
        Name = name;
    }

    internal HandshakePattern Pattern { get; }

    /// <summary>The full protocol name, e.g. "Noise_XX_25519_ChaChaPoly_SHA256".</summary>
    internal string Name { get; }

    /// <summary>Parses a protocol name such as "Noise_IK_25519_ChaChaPoly_SHA256".</summary>
    /// <exception cref="ArgumentException">The name is malformed or names an unsupported
    /// pattern, DH, cipher or hash function.</exception>
    public static Protocol Parse(ReadOnlySpan<char> s)
    {
        var name = s.ToString();
        var parts = name.Split('_');
        if (parts.Length != 5 || parts[0] != "Noise")
            throw new ArgumentException($"Invalid Noise protocol name: {name}", nameof(s));
        var pattern = HandshakePattern.Find(parts[1])
            ?? throw new ArgumentException($"Unsupported handshake pattern: {parts[1]}", nameof(s));
        if (parts[2] != "25519")
            throw new ArgumentException($"Unsupported DH function: {parts[2]}", nameof(s));
        if (parts[3] != "ChaChaPoly")
            throw new ArgumentException($"Unsupported cipher function: {parts[3]}", nameof(s));
        if (parts[4] != "SHA256")
            throw new ArgumentException($"Unsupported hash function: {parts[4]}", nameof(s));
        return new Protocol(pattern, name);
    }

    /// <summary>Starts a handshake in the given role.</summary>
    /// <param name="initiator">True for the initiator, false for the responder.</param>
    /// <param name="prologue">Data both parties must agree on; mixed into the handshake hash.</param>
    /// <param name="s">The local static private key (raw 32-byte X25519), if the pattern needs one.</param>
    /// <param name="rs">The remote static public key (raw 32 bytes), if the pattern has it
    /// as a pre-message (IK initiator).</param>
    /// <exception cref="ArgumentException">A key is missing, superfluous or not 32 bytes.</exception>
    public HandshakeState Create(
        bool initiator,
        ReadOnlySpan<byte> prologue = default,
        byte[]? s = null,
        byte[]? rs = null)
    {
        bool needS = initiator ? Pattern.InitiatorHasStatic : Pattern.ResponderHasStatic;
        bool needRs = initiator ? Pattern.ResponderPreStatic : Pattern.InitiatorPreStatic;

        if (needS && s is null)
            throw new ArgumentException("The local static private key is required.", nameof(s));
        if (!needS && s is not null)
            throw new ArgumentException("The pattern has no local static key.", nameof(s));
        if (s is not null && s.Length != Curve25519.KeyLength)
            throw new ArgumentException("The local static private key must be 32 bytes.", nameof(s));
        if (needRs && rs is null)
            throw new ArgumentException("The remote static public key is required.", nameof(rs));
        if (!needRs && rs is not null)
            throw new ArgumentException("The pattern does not take a remote static key.", nameof(rs));
        if (rs is not null && rs.Length != Curve25519.KeyLength)
            throw new ArgumentException("The remote static public key must be 32 bytes.", nameof(rs));

        return new HandshakeState(this, initiator, prologue, s, rs);
    }
}

/// <summary>The tokens of a handshake message pattern (spec section 7.1).</summary>
internal enum Token { E, S, EE, ES, SE, SS }

/// <summary>A handshake pattern: pre-messages and the message patterns, alternating in
/// direction, the first from the initiator.</summary>
internal sealed class HandshakePattern
{
    private HandshakePattern(string name, bool initiatorPreStatic, bool responderPreStatic,
        params Token[][] messages)
    {
        Name = name;
        InitiatorPreStatic = initiatorPreStatic;
        ResponderPreStatic = responderPreStatic;
        Messages = messages;
    }

    public string Name { get; }
    public bool InitiatorPreStatic { get; }
    public bool ResponderPreStatic { get; }
    public Token[][] Messages { get; }

    public bool InitiatorHasStatic =>
        InitiatorPreStatic || Messages.Where((_, i) => i % 2 == 0).Any(m => m.Contains(Token.S));

    public bool ResponderHasStatic =>
        ResponderPreStatic || Messages.Where((_, i) => i % 2 == 1).Any(m => m.Contains(Token.S));

    /// <summary>XX:  -&gt; e;  &lt;- e, ee, s, es;  -&gt; s, se.</summary>
    public static readonly HandshakePattern XX = new("XX", false, false,
        [Token.E],
        [Token.E, Token.EE, Token.S, Token.ES],
        [Token.S, Token.SE]);

    /// <summary>IK:  &lt;- s; ...;  -&gt; e, es, s, ss;  &lt;- e, ee, se.</summary>
    public static readonly HandshakePattern IK = new("IK", false, true,
        [Token.E, Token.ES, Token.S, Token.SS],
        [Token.E, Token.EE, Token.SE]);

    public static HandshakePattern? Find(string name) => name switch
    {
        "XX" => XX,
        "IK" => IK,
        _ => null,
    };
}
