using System.Text.Json;

namespace PriraVia.Core.Licensing;

/// <summary>
/// Remembers activated license keys on this machine (one per extension) and
/// answers "is this extension unlocked right now?".
/// </summary>
public sealed class LicenseService
{
    private readonly LicenseVerifier _verifier;
    private readonly string _storePath;
    /// <summary>
    /// The dictionary maps extension id to the trimmed key text. It is loaded once and written back
    /// whole on every change.
    /// </summary>
    private readonly Dictionary<string, string> _keys;

    public LicenseService(LicenseVerifier verifier, string storePath)
    {
        _verifier = verifier;
        _storePath = storePath;
        _keys = Load();
    }

    /// <summary>Verifies the stored key for this extension, if any.</summary>
    public LicenseCheck Check(string extensionId) =>
        _verifier.Verify(_keys.GetValueOrDefault(extensionId), extensionId);

    /// <summary>
    /// Stores the key when it's genuine for this extension. A bad key is never stored —
    /// otherwise a typo would silently wipe out the license already in place.
    /// </summary>
    public LicenseCheck Activate(string extensionId, string key)
    {
        var check = _verifier.Verify(key, extensionId);
        if (check.IsValid)
        {
            // The key is stored trimmed, matching what Verify accepted.
            _keys[extensionId] = key.Trim();
            Save();
        }
        return check;
    }

    /// <summary>
    /// Paste-a-key flow: read the extension from the key itself and activate it for
    /// that extension. Returns who it unlocked plus the check, so the caller can show
    /// either the unlocked extension or why the key failed.
    /// </summary>
    public (string? ExtensionId, LicenseCheck Check) ActivateAny(string key)
    {
        // "\0" never equals a real extension id. A genuine key therefore stops at WrongExtension
        // with its token filled in, which reveals its Ext without trusting unsigned data. The key
        // is then verified again properly against that Ext.
        var check = _verifier.Verify(key, extensionId: "\0");
        if (check.Token is null)        // malformed or badly signed — nothing to attempt
            return (null, check);
        return (check.Token.Ext, Activate(check.Token.Ext, key));
    }

    public void Remove(string extensionId)
    {
        if (_keys.Remove(extensionId))
            Save();
    }

    /// <summary>Buyer-facing explanation of a non-valid status.</summary>
    public static string DescribeFailure(LicenseStatus status) => status switch
    {
        LicenseStatus.Missing => "Please enter a license key.",
        LicenseStatus.Malformed => "That doesn't look like a valid license key.",
        LicenseStatus.BadSignature => "That license key is not genuine.",
        LicenseStatus.WrongExtension => "That license key is for a different extension.",
        LicenseStatus.Expired => "That license has expired. Renew it or buy a new one to continue.",
        _ => "",
    };

    /// <summary>
    /// An unreadable or corrupt store yields no keys rather than failing startup. The next Save
    /// overwrites the file.
    /// </summary>
    private Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(_storePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_storePath))
                       ?? new Dictionary<string, string>();
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return new Dictionary<string, string>();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        // Errors here are not caught, so a failed write reaches the Activate or Remove caller. The
        // in-memory change has already been made by then.
        File.WriteAllText(_storePath, JsonSerializer.Serialize(_keys));
    }
}
