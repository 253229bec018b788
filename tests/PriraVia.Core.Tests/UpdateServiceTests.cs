/*
 * Tests UpdateService together with ExtensionManager against CatalogServer, which serves the
 * Served folder on a free loopback port. Extensions written into Served appear in the catalogue.
 * CheckAsync reads that catalogue, and InstallAsync copies an extension into Installed, the
 * manager's only search folder. A saved catalogue copy under _root/catalog and an optional seed
 * list cover the case where the server cannot be reached.
 */
using System.Net;
using System.Net.Sockets;
using PriraVia.Core.Licensing;
using PriraVia.Core.Updates;
using PriraVia.Stubs;
using static PriraVia.Core.Tests.ExtensionManagerTests;

namespace PriraVia.Core.Tests;

/// <summary>
/// UpdateService and ExtensionManager joined as App joins them, against the stand-in catalogue
/// host serving a folder on a loopback port.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("priravia-upd-").FullName;
    private readonly TestSigner _signer = new();
    /// <summary>
    /// Chosen before the server is built, because both the server and CatalogUrl need the port.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly CatalogServer _server;
    private readonly ExtensionManager _manager;

    public UpdateServiceTests()
    {
        _server = new CatalogServer(Directory.CreateDirectory(Served).FullName, _port);
        var verifier = _signer.Verifier(() => DateTimeOffset.UtcNow);
        // The manager searches only Installed, so anything it lists came from an install.
        _manager = new ExtensionManager([Installed], Path.Combine(_root, "state.json"),
            new LicenseService(verifier, Path.Combine(_root, "licenses.json")),
            new TrialService(Path.Combine(_root, "trials.json"), useRegistry: false), Installed);
    }

    private string Served => Path.Combine(_root, "served");
    private string Installed => Path.Combine(_root, "installed");
    private string CatalogUrl => $"http://127.0.0.1:{_port}/catalog.json";

    /// <summary>
    /// Every UpdateService built here shares _root/catalog. The saved copy one instance writes is
    /// therefore what a later, offline instance reads.
    /// </summary>
    private UpdateService Updates(string? catalogUrl = null, params ExtensionManifest[] seed) =>
        new(_manager, _signer.Verifier(() => DateTimeOffset.UtcNow), catalogUrl ?? CatalogUrl, new Version(1, 0),
            catalogDirectory: Path.Combine(_root, "catalog"), seed: seed);

    private static int FreePort()
    {
        // Binding port 0 lets the system choose a free port, which is read back and released for
        // the server or for an address nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _manager.Dispose();
        _server.Dispose();
        _signer.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task ServedExtensionIsListedThenInstalled()
    {
        WriteExtension(Served, "clock");
        var updates = Updates();
        var changes = 0;
        updates.Changed += () => changes++;

        // After the check, the served extension is listed as not yet installed.
        await updates.CheckAsync();
        Assert.Equal(["clock"], updates.NotInstalled().Select(o => o.Manifest.Id));

        var result = await updates.InstallAsync("clock");

        Assert.True(result.Ok, result.Message);
        Assert.True(File.Exists(Path.Combine(Installed, "clock", "manifest.json")));
        Assert.Equal(["clock"], _manager.Extensions.Select(e => e.Manifest.Id));
        Assert.Empty(updates.NotInstalled());
        // Changed was raised twice over the one check and the one install.
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task NewerServedVersionIsOfferedAndRestartsTheRunningCopy()
    {
        WriteExtension(Served, "clock", ""","background":true""", version: "1.0");
        var updates = Updates();
        await updates.CheckAsync();
        await updates.InstallAsync("clock");
        // clock is free, so the purchase callback's false answer does not block enabling it.
        await _manager.EnableAsync("clock", _ => Task.FromResult(false));
        var before = (await Started(Path.Combine(Installed, "clock"))).Single();
        // The served version equals the installed one, so nothing is offered.
        Assert.Null(updates.OfferFor("clock"));

        // Overwrites the served manifest with version 1.1 for the next check to find.
        WriteExtension(Served, "clock", ""","background":true""", version: "1.1");
        await updates.CheckAsync();
        Assert.Equal(new Version(1, 1), updates.OfferFor("clock")?.Version);

        Assert.True((await updates.InstallAsync("clock")).Ok);

        Assert.False(Running(before));
        // Single holds because started.txt has only the new run's line, so the installed folder
        // was replaced rather than added to.
        var after = (await Started(Path.Combine(Installed, "clock"))).Single();
        Assert.True(Running(after));
        // The update restarts the extension and leaves it switched on.
        Assert.True(_manager.IsActive("clock"));
        Assert.Equal(new Version(1, 1), _manager.Extensions.Single().Manifest.Version);
        Assert.Null(updates.OfferFor("clock"));
    }

    [Fact]
    public async Task UnreachableCatalogueKeepsTheSavedCopyElseTheSeed()
    {
        // A port nothing listens on, so the catalogue cannot be fetched.
        var unreachable = $"http://127.0.0.1:{FreePort()}/catalog.json";
        var seeded = Updates(unreachable, new ExtensionManifest { Id = "seeded" });

        await seeded.CheckAsync();
        // With no saved copy yet, the seed list is used.
        Assert.Equal(["seeded"], seeded.NotInstalled().Select(o => o.Manifest.Id));

        WriteExtension(Served, "clock");
        // A successful check saves the served catalogue under _root/catalog.
        await Updates().CheckAsync();

        var saved = Updates(unreachable, new ExtensionManifest { Id = "seeded" });
        await saved.CheckAsync();
        // Offline again, the saved copy takes the place of the seed.
        Assert.Equal(["clock"], saved.NotInstalled().Select(o => o.Manifest.Id));
    }

    [Fact]
    public async Task StaleCheckDownloadsOnlyWhenTheLastGoodCheckIsOld()
    {
        var updates = Updates();
        await updates.CheckAsync();
        WriteExtension(Served, "clock");

        // The check just done is under ten minutes old, so nothing is downloaded and the newly
        // served clock stays unseen.
        await updates.CheckIfStaleAsync(TimeSpan.FromMinutes(10));
        Assert.Empty(updates.NotInstalled());

        // A zero age limit always fetches, so clock now appears.
        await updates.CheckIfStaleAsync(TimeSpan.Zero);
        Assert.Single(updates.NotInstalled());
    }

    [Fact]
    public async Task InstallFailsForAnUnknownIdAndAMissingPackage()
    {
        // The seeded entry names a package that the server does not have.
        var updates = Updates(seed: new ExtensionManifest { Id = "ghost", Name = "Ghost", Package = "ghost.zip" });

        Assert.False((await updates.InstallAsync("nothing")).Ok);
        var missing = await updates.InstallAsync("ghost");
        Assert.False(missing.Ok);
        Assert.Contains("could not be downloaded", missing.Message);
        // A failed download leaves no folder in the install directory.
        Assert.False(Directory.Exists(Path.Combine(Installed, "ghost")));
    }
}
