using System.IO.Compression;
using System.Text.Json;
using PriraVia.Core.Licensing;

namespace PriraVia.Core.Updates;

/// <summary>A catalogue entry offered to the user: to install, or as an update of an installed copy.</summary>
public sealed record UpdateOffer(ExtensionManifest Manifest)
{
    public Version? Version => Manifest.Version;
}

/// <summary>
/// The extension catalogue: a JSON array of manifests downloaded from the catalogue address.
/// Until a check succeeds it is the copy the last good check saved, else the seed built into the
/// hub. Installs and updates download an entry's Package and hand it to the manager.
/// </summary>
public sealed class UpdateService
{
    private const string CatalogFile = "catalog.json";

    private readonly ExtensionManager _manager;
    private readonly string _catalogUrl;
    private readonly string _catalogDirectory;
    private readonly HttpClient _http = new();
    private IReadOnlyList<ExtensionManifest> _catalog;
    private DateTimeOffset? _lastCheck;

    /// <param name="verifier">Not used by the catalogue yet.</param>
    public UpdateService(ExtensionManager manager, LicenseVerifier verifier, string catalogUrl, Version currentVersion,
        string catalogDirectory, IReadOnlyList<ExtensionManifest> seed)
    {
        _manager = manager;
        _catalogUrl = catalogUrl;
        _catalogDirectory = catalogDirectory;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"PriraVia/{currentVersion}");
        _catalog = LoadSaved() ?? seed;
    }

    /// <summary>Raised after a check succeeded or an extension was installed; it may come off the UI thread.</summary>
    public event Action? Changed;

    /// <summary>
    /// Downloads the catalogue and saves it. A failure keeps what was there and does not throw,
    /// since callers fire and forget this.
    /// </summary>
    public async Task CheckAsync()
    {
        string json;
        List<ExtensionManifest>? catalog;
        try
        {
            json = await _http.GetStringAsync(_catalogUrl);
            catalog = JsonSerializer.Deserialize<List<ExtensionManifest>>(json, ExtensionManifest.JsonOptions);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or UriFormatException or InvalidOperationException)
        {
            return;
        }
        if (catalog is null) return;

        _catalog = catalog;
        _lastCheck = DateTimeOffset.UtcNow;
        // Best-effort, like the trial file: the catalogue in memory is already the new one.
        try
        {
            Directory.CreateDirectory(_catalogDirectory);
            File.WriteAllText(Path.Combine(_catalogDirectory, CatalogFile), json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke();
    }

    /// <summary>Checks only when no check succeeded within <paramref name="maxAge"/>.</summary>
    public Task CheckIfStaleAsync(TimeSpan maxAge) =>
        _lastCheck is { } last && DateTimeOffset.UtcNow - last < maxAge ? Task.CompletedTask : CheckAsync();

    /// <summary>The catalogue entries not among the manager's extensions.</summary>
    public IReadOnlyList<UpdateOffer> NotInstalled() =>
        _catalog.Where(m => _manager.Find(m.Id) is null)
            .Select(m => new UpdateOffer(m))
            .ToList();

    /// <summary>The catalogue's entry when it is newer than the installed copy, else null.</summary>
    public UpdateOffer? OfferFor(string id) =>
        _manager.Find(id) is { } installed
        && ManifestFor(id) is { } entry && entry.Version > installed.Manifest.Version
            ? new UpdateOffer(entry)
            : null;

    public ExtensionManifest? ManifestFor(string id) => _catalog.FirstOrDefault(m => ExtensionManager.Same(m.Id, id));

    /// <summary>
    /// Downloads the entry's package, a zip of the extension folder, and has the manager put it in
    /// place. No licence is checked here: the window asks for access before a paid install.
    /// </summary>
    public async Task<OperationResult> InstallAsync(string id)
    {
        if (ManifestFor(id) is not { Package: { Length: > 0 } package } manifest)
            return new OperationResult(false, "This extension is not in the extension list.");

        byte[] bytes;
        try
        {
            bytes = await _http.GetByteArrayAsync(new Uri(new Uri(_catalogUrl), package));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return new OperationResult(false,
                $"{manifest.Name} could not be downloaded. Check your internet connection and try again.");
        }

        OperationResult result;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes));
            // The package must hold the extension it is listed as, or the folder would load as another.
            ExtensionManifest? packaged;
            using (var stream = zip.GetEntry("manifest.json")?.Open())
                packaged = stream is null ? null : JsonSerializer.Deserialize<ExtensionManifest>(stream, ExtensionManifest.JsonOptions);
            if (packaged is null || !ExtensionManager.Same(packaged.Id, manifest.Id))
                return BadPackage(manifest);
            result = _manager.Install(manifest.Id, zip);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException)
        {
            return BadPackage(manifest);
        }
        if (result.Ok)
            Changed?.Invoke();
        return result;
    }

    private static OperationResult BadPackage(ExtensionManifest manifest) =>
        new(false, $"The download of {manifest.Name} is damaged. Try again later.");

    private List<ExtensionManifest>? LoadSaved()
    {
        try
        {
            var path = Path.Combine(_catalogDirectory, CatalogFile);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<ExtensionManifest>>(File.ReadAllText(path), ExtensionManifest.JsonOptions);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return null;
    }
}
