using System.Security.Cryptography;
using System.Text.Json;
using PriraVia.Core.Licensing;

namespace PriraVia.Core.Tests;

/// <summary>
/// A key pair made for one test, with the verifier that trusts it. The project's embedded key is
/// never used to pass a check.
/// </summary>
internal sealed class TestSigner : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public LicenseVerifier Verifier(Func<DateTimeOffset> clock) => new(_key.ExportSubjectPublicKeyInfo(), clock);

    public string Key(string ext, LicensePlan plan = LicensePlan.OneTime, DateTimeOffset? expires = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new LicenseToken("L-1", ext, plan, "buyer@example.com", DateTimeOffset.UnixEpoch, expires), LicenseJson.Options);
        return Signed(payload);
    }

    public string Signed(byte[] payload) =>
        LicenseJson.Prefix + LicenseJson.B64(payload) + "." + LicenseJson.B64(_key.SignData(payload, HashAlgorithmName.SHA256));

    public void Dispose() => _key.Dispose();
}
