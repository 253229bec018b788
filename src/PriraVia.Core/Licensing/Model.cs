namespace PriraVia.Core.Licensing;

/// <summary>How the buyer pays. Subscriptions get a grace window before full access ends.</summary>
public enum LicensePlan
{
    OneTime,
    Subscription,
    Pass,
}

/// <summary>The signed claims inside a license key. Field names are the wire format.</summary>
public sealed record LicenseToken(
    string Id,
    string Ext,
    LicensePlan Plan,
    string Email,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Verify returns the first of these that applies, checked from Missing down to Expired, so a key
/// that is both for another extension and expired reports WrongExtension.
/// </summary>
public enum LicenseStatus
{
    Valid,
    Missing,
    Malformed,
    BadSignature,
    WrongExtension,
    Expired,
}

/// <summary>
/// Token is null for Missing, Malformed and BadSignature. It is set for WrongExtension, Expired and
/// Valid, all of which come after the signature check passed.
/// </summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseToken? Token)
{
    public bool IsValid => Status == LicenseStatus.Valid;
}
