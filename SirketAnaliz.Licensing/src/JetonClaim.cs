namespace SirketAnaliz.Licensing;

/// <summary>Licensing-Server jetonunun desifrelenmis claim hali.</summary>
public sealed record JetonClaim(
    string Iss,
    string Aud,
    string Typ,
    string Sub,
    long LicenseId,
    string MachineId,
    string Customer,
    string Plan,
    string Status,
    DateOnly SubscriptionValidUntil,
    int MaxMobileDevices,
    int GraceDays,
    DateTimeOffset IssuedAt,
    DateTimeOffset NotBefore,
    DateTimeOffset Expires,
    string Jti);
