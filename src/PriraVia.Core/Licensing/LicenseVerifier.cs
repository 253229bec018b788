using System.Security.Cryptography;
using System.Text.Json;

namespace PriraVia.Core.Licensing;

/// <summary>
/// Verifies a license key locally against the ECDSA P-256 public key embedded in this
/// assembly. No license server is contacted at any point — a key is valid exactly when
/// its signature checks out, tied to one extensionId.
///
/// Key anatomy: OBRETOR1.{base64url(payload-json)}.{base64url(IEEE-P1363 signature)}
/// </summary>
public sealed class LicenseVerifier : IDisposable
{
    private readonly ECDsa _publicKey;
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>Subscriptions keep working for this long after a failed/late renewal.</summary>
    public TimeSpan SubscriptionGrace { get; init; } = TimeSpan.FromDays(3);

    public LicenseVerifier(byte[] publicKeySpki, Func<DateTimeOffset>? clock = null)
    {
        // The key is imported once and kept for the verifier's lifetime. Dispose releases it.
        _publicKey = ECDsa.Create();
        _publicKey.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Loads the public key the license tool embedded at build time.</summary>
    public static LicenseVerifier FromEmbeddedPublicKey()
    {
        // A missing resource is a build problem, so it throws rather than producing a verifier
        // that rejects every key.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PriraVia.publickey.b64")
            ?? throw new InvalidOperationException(
                "No public key embedded. Run: dotnet run --project tools/PriraVia.LicenseTool -- keygen");
        using var reader = new StreamReader(stream);
        return new LicenseVerifier(Convert.FromBase64String(reader.ReadToEnd().Trim()));
    }

    /// <summary>Low-level check — exposed so tests can exercise the anatomy directly.</summary>
    public bool VerifySignature(byte[] data, byte[] signature) =>
        _publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256);

    public LicenseCheck Verify(string? key, string extensionId)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseCheck(LicenseStatus.Missing, null);

        key = key.Trim();
        if (!key.StartsWith(LicenseJson.Prefix, StringComparison.Ordinal))
            return new LicenseCheck(LicenseStatus.Malformed, null);

        // Exactly one '.' must remain after the prefix. Neither base64url nor the payload segment
        // produces a '.', so any extra segment is malformed.
        var segments = key[LicenseJson.Prefix.Length..].Split('.');
        if (segments.Length != 2)
            return new LicenseCheck(LicenseStatus.Malformed, null);

        byte[] payload, signature;
        try
        {
            payload = LicenseJson.FromB64(segments[0]);
            signature = LicenseJson.FromB64(segments[1]);
        }
        catch (FormatException)
        {
            return new LicenseCheck(LicenseStatus.Malformed, null);
        }

        // The signature is checked over the raw payload bytes before any JSON parsing. Unsigned
        // input therefore never reaches the deserializer, and re-encoding the JSON would break the
        // match.
        if (!_publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            return new LicenseCheck(LicenseStatus.BadSignature, null);

        LicenseToken? token;
        try
        {
            token = JsonSerializer.Deserialize<LicenseToken>(payload, LicenseJson.Options);
        }
        catch (JsonException)
        {
            return new LicenseCheck(LicenseStatus.Malformed, null);
        }
        if (token is null)
            return new LicenseCheck(LicenseStatus.Malformed, null);

        // The token is returned with WrongExtension so callers can read which extension the key is
        // for.
        if (!string.Equals(token.Ext, extensionId, StringComparison.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseStatus.WrongExtension, token);

        if (token.ExpiresAt is { } exp)
        {
            // Only subscriptions get grace. For example, ExpiresAt 1 June with the default 3 days
            // stays valid until 4 June. The comparison is strict, so the exact boundary instant is
            // still valid. A token without ExpiresAt never expires.
            var grace = token.Plan == LicensePlan.Subscription ? SubscriptionGrace : TimeSpan.Zero;
            if (_clock() > exp + grace)
                return new LicenseCheck(LicenseStatus.Expired, token);
        }

        return new LicenseCheck(LicenseStatus.Valid, token);
    }

    public void Dispose() => _publicKey.Dispose();
}
