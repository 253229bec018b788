/*
 * Checks licence keys and the LicenseService store using keys minted by TestSigner. Each test gets
 * a verifier tied to _clock and a temporary store folder. Together the tests cover the statuses
 * Missing, Malformed, BadSignature, WrongExtension and Expired, plus subscription grace and
 * persistence across service instances.
 */
using System.Security.Cryptography;
using PriraVia.Core.Licensing;

namespace PriraVia.Core.Tests;

public sealed class LicenseTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly TestSigner _signer = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("priravia-lic-").FullName;
    private DateTimeOffset _clock = Now;

    private LicenseVerifier Verifier() => _signer.Verifier(() => _clock);

    private string Key(string ext, LicensePlan plan = LicensePlan.OneTime, DateTimeOffset? expires = null) =>
        _signer.Key(ext, plan, expires);

    public void Dispose()
    {
        _signer.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void GenuineKeyActivatesAndIsRememberedByANewService()
    {
        var store = Path.Combine(_dir, "licenses.json");
        // Services are rebuilt over the same store path throughout, so each check reads what
        // earlier instances saved.
        Assert.Equal(LicenseStatus.Missing, new LicenseService(Verifier(), store).Check("pdf-tools").Status);

        // The key is wrapped in spaces and a newline and still activates, so Activate trims
        // surrounding whitespace.
        Assert.True(new LicenseService(Verifier(), store).Activate("pdf-tools", "  " + Key("pdf-tools") + "\n").IsValid);

        var again = new LicenseService(Verifier(), store);
        Assert.True(again.Check("pdf-tools").IsValid);
        again.Remove("pdf-tools");
        Assert.Equal(LicenseStatus.Missing, new LicenseService(Verifier(), store).Check("pdf-tools").Status);
    }

    [Fact]
    public void BadKeyIsRefusedAndKeepsTheStoredOne()
    {
        var service = new LicenseService(Verifier(), Path.Combine(_dir, "licenses.json"));
        service.Activate("pdf-tools", Key("pdf-tools"));

        // Replacing the key's last three characters keeps its shape but breaks the signature.
        var typo = service.Activate("pdf-tools", Key("pdf-tools")[..^3] + "AAA");

        Assert.Equal(LicenseStatus.BadSignature, typo.Status);
        Assert.Equal("That license key is not genuine.", LicenseService.DescribeFailure(typo.Status));
        // A refused activation leaves the previously stored valid key in place.
        Assert.True(service.Check("pdf-tools").IsValid);
    }

    [Fact]
    public void ActivateAnyUnlocksTheExtensionNamedInTheKey()
    {
        var service = new LicenseService(Verifier(), Path.Combine(_dir, "licenses.json"));

        // ActivateAny takes the extension id from the key itself rather than from the caller.
        var (id, check) = service.ActivateAny(Key("ocr"));

        Assert.Equal("ocr", id);
        Assert.True(check.IsValid);
        Assert.True(service.Check("ocr").IsValid);
        // Text that is not a key yields a null id and Malformed.
        var (none, refused) = service.ActivateAny("nonsense");
        Assert.Null(none);
        Assert.Equal(LicenseStatus.Malformed, refused.Status);
    }

    [Fact]
    public void WrongExtensionIsReportedBeforeExpiry()
    {
        // The key is for ocr and expired 30 days ago; checked against pdf-tools, the result is
        // WrongExtension, so the extension match is tested before expiry.
        var check = Verifier().Verify(Key("ocr", LicensePlan.OneTime, Now.AddDays(-30)), "pdf-tools");

        Assert.Equal(LicenseStatus.WrongExtension, check.Status);
        // Token is still filled in on this failure, so a caller can name the extension the key
        // belongs to.
        Assert.Equal("ocr", check.Token!.Ext);
    }

    [Fact]
    public void SubscriptionsGetGraceAndOneTimeExpiryDoesNot()
    {
        var expires = Now.AddDays(-2);
        var verifier = Verifier();

        // Two days past expiry a subscription is still valid, so the grace period is longer than
        // two days; a one-time key with the same expiry is refused at once.
        Assert.True(verifier.Verify(Key("ocr", LicensePlan.Subscription, expires), "ocr").IsValid);
        Assert.Equal(LicenseStatus.Expired, verifier.Verify(Key("ocr", LicensePlan.OneTime, expires), "ocr").Status);

        // At expiry plus grace the key is still valid, so the boundary is inclusive; one second
        // later it has expired.
        _clock = expires + verifier.SubscriptionGrace;
        Assert.True(verifier.Verify(Key("ocr", LicensePlan.Subscription, expires), "ocr").IsValid);
        _clock += TimeSpan.FromSeconds(1);
        Assert.Equal(LicenseStatus.Expired, verifier.Verify(Key("ocr", LicensePlan.Subscription, expires), "ocr").Status);
    }

    [Fact]
    public void MalformedKeysAreToldApartFromBadSignatures()
    {
        var verifier = Verifier();
        var key = Key("ocr");

        // Whitespace alone counts as no key rather than a malformed one.
        Assert.Equal(LicenseStatus.Missing, verifier.Verify("  ", "ocr").Status);
        // Keeps the body but swaps the prefix, so only the prefix makes it Malformed.
        Assert.Equal(LicenseStatus.Malformed, verifier.Verify("OTHER1." + key[LicenseJson.Prefix.Length..], "ocr").Status);
        // These wrong shapes are Malformed rather than BadSignature, because the shape is judged
        // apart from the signature.
        Assert.Equal(LicenseStatus.Malformed, verifier.Verify(key + ".extra", "ocr").Status);
        Assert.Equal(LicenseStatus.Malformed, verifier.Verify(LicenseJson.Prefix + "a.b", "ocr").Status);
        // A well-formed key signed by someone else.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A different P-256 key pair verifies the same well-formed key, so the shape passes and
        // only the signature fails.
        Assert.Equal(LicenseStatus.BadSignature,
            new LicenseVerifier(other.ExportSubjectPublicKeyInfo()).Verify(key, "ocr").Status);
        // Genuinely signed, but not a token.
        Assert.Equal(LicenseStatus.Malformed, verifier.Verify(_signer.Signed("[1,2]"u8.ToArray()), "ocr").Status);
    }

    [Fact]
    public void EmbeddedStandInKeyRefusesEveryKey()
    {
        // The verifier built from the embedded public key does not accept the test signer's keys;
        // LicenseVerifier is disposable.
        using var verifier = LicenseVerifier.FromEmbeddedPublicKey();

        Assert.Equal(LicenseStatus.BadSignature, verifier.Verify(Key("ocr"), "ocr").Status);
    }
}
