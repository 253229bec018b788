/*
 * Runs ExtensionManager against real folders and real child processes. Each test writes extension
 * folders under a temporary root and builds managers over shared state, licence and trial files.
 * It reads started.txt to learn which processes a manager launched and whether they are still
 * alive. A fresh manager over the same files shows what was saved. The licence verifier and the
 * trial service read time through lambdas over _clock, so a test moves time by assigning the
 * field.
 */
using System.Diagnostics;
using PriraVia.Core.Licensing;

namespace PriraVia.Core.Tests;

/// <summary>
/// Extension folders made in a temporary directory, each with a shell script as Entry that notes
/// its process id and arguments in started.txt and then waits. Every manager made here is
/// disposed, which ends the processes it started.
/// </summary>
public sealed class ExtensionManagerTests : IDisposable
{
    /// <summary>
    /// Every file and folder a test touches lives under this root, which Dispose deletes as a
    /// whole.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("priravia-ext-").FullName;
    private readonly TestSigner _signer = new();
    /// <summary>
    /// Every manager built by Manager() is recorded here so Dispose can stop the processes it
    /// started, including managers a test never disposes itself.
    /// </summary>
    private readonly List<ExtensionManager> _managers = [];
    /// <summary>
    /// A fixed start time, so trial lengths and expiries give the same day counts on every run.
    /// </summary>
    private DateTimeOffset _clock = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>The folder beside the executable.</summary>
    private string Shipped => Path.Combine(_root, "shipped");

    /// <summary>Per-user installs: the manager's installDirectory.</summary>
    private string Installed => Path.Combine(_root, "installed");

    /// <summary>
    /// Each call builds a new service over the same licenses.json. Keys activated through one
    /// instance therefore persist for the others, and they are checked against the current value of
    /// _clock.
    /// </summary>
    private LicenseService Licenses() => new(_signer.Verifier(() => _clock), Path.Combine(_root, "licenses.json"));

    /// <summary>A manager as App makes one; the purchase window activates keys through the same licences.</summary>
    private ExtensionManager Manager(LicenseService? licenses = null)
    {
        // Managers share state.json, trials.json and the licence store. Installed is both the last
        // search folder and the install directory: in the tests below a later folder's copy wins
        // and only that folder's extensions can be uninstalled.
        var manager = new ExtensionManager([Shipped, Installed], Path.Combine(_root, "state.json"), licenses ?? Licenses(),
            new TrialService(Path.Combine(_root, "trials.json"), useRegistry: false, clock: () => _clock), Installed);
        _managers.Add(manager);
        return manager;
    }

    /// <summary>Writes dir/id with a manifest (extra JSON members after the common ones) and, unless told not to, its Entry.</summary>
    internal static string WriteExtension(string dir, string id, string extra = "", string version = "1.0", bool entry = true)
    {
        // Returns the full folder path that tests pass to Started and compare with
        // ExtensionEntry.Directory.
        var folder = Directory.CreateDirectory(Path.Combine(dir, id)).FullName;
        // With $$ on the raw string, only {{ }} interpolates and single braces stay literal JSON.
        // For id "clock" and extra ,"background":true this writes
        // {"id":"clock","name":"clock","version":"1.0","entry":"run.sh","background":true}; extra
        // must begin with a comma.
        File.WriteAllText(Path.Combine(folder, "manifest.json"),
            $$"""{"id":"{{id}}","name":"{{id}}","version":"{{version}}","entry":"run.sh"{{extra}}}""");
        if (entry)
        {
            // The script appends its process id ($$) and arguments ($*) to started.txt. exec hands
            // that same process id to sleep, so the recorded id stays alive for 60 seconds or
            // until the process is ended.
            File.WriteAllText(Path.Combine(folder, "run.sh"), "#!/bin/sh\necho \"$$ $*\" >> started.txt\nexec sleep 60\n");
            // Mode bits 111 101 101 give the owner read, write and execute and everyone else read
            // and execute, so the script can be launched directly.
            File.SetUnixFileMode(Path.Combine(folder, "run.sh"), (UnixFileMode)0b111_101_101);
        }
        return folder;
    }

    /// <summary>The lines the extension's Entry has written so far, waiting until there are <paramref name="count"/>.</summary>
    internal static async Task<string[]> Started(string folder, int count = 1)
    {
        var file = Path.Combine(folder, "started.txt");
        // Polls at most 100 times, 50 ms apart, so a start is given roughly five seconds before
        // the timeout.
        for (var i = 0; i < 100; i++)
        {
            // Lines accumulate across starts because the script appends, so a second start of the
            // same folder is awaited with count 2.
            if (File.Exists(file) && File.ReadAllLines(file) is { } lines && lines.Length >= count)
                return lines;
            await Task.Delay(50);
        }
        throw new TimeoutException("The extension's Entry did not start.");
    }

    /// <summary>
    /// Takes the process id from the text before the first space of a started.txt line.
    /// </summary>
    internal static bool Running(string startedLine) =>
        Process.GetProcesses().Any(p => p.Id == int.Parse(startedLine.Split(' ')[0]));

    public void Dispose()
    {
        // Managers are disposed first so their processes end before the folders they run in are
        // deleted.
        foreach (var manager in _managers)
            manager.Dispose();
        _signer.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Passed as the purchase callback where no purchase should be asked for; if the manager calls
    /// it, the exception fails the test.
    /// </summary>
    private static Task<bool> NoPurchase(ExtensionManifest m) => throw new InvalidOperationException("A free extension needs no purchase.");

    [Fact]
    public async Task FreeBackgroundExtensionRunsOnlyWhileSwitchedOn()
    {
        var folder = WriteExtension(Installed, "clock", ""","background":true""");
        var manager = Manager();

        Assert.Equal(EnableResult.Enabled, await manager.EnableAsync("clock", NoPurchase));
        var pid = (await Started(folder)).Single();
        Assert.True(manager.IsActive("clock"));
        Assert.True(Running(pid));

        // The next start of the hub starts it again.
        manager.Dispose();
        Assert.False(Running(pid));
        var next = Manager();
        next.StartEnabled();
        // started.txt still holds the first run's line, so the new start is the second line.
        var again = (await Started(folder, 2))[1];
        Assert.True(next.IsActive("clock"));

        next.Disable("clock");
        Assert.False(next.IsActive("clock"));
        Assert.False(Running(again));
        // A fresh manager reads state.json, showing that Disable was saved and not only applied in
        // memory.
        Assert.False(Manager().IsEnabled("clock"));
    }

    [Fact]
    public async Task PaidExtensionSwitchesOnOnlyOnceThePurchaseGivesAccess()
    {
        WriteExtension(Installed, "ocr", ""","isPaid":true,"trialDays":7""");
        var licenses = Licenses();
        var manager = Manager(licenses);
        var asked = new List<string>();

        // The callback reports success without activating any key, yet the result is
        // LicenseRequired: enabling depends on the licence check, not on the callback's answer.
        var declined = await manager.EnableAsync("ocr", m => { asked.Add(m.Id); return Task.FromResult(true); });

        Assert.Equal(EnableResult.LicenseRequired, declined);
        Assert.Equal(["ocr"], asked);
        Assert.False(manager.IsEnabled("ocr"));

        // The key is activated through the same LicenseService the manager holds, so its next
        // check finds the licence.
        var bought = await manager.EnableAsync("ocr", m => Task.FromResult(licenses.Activate(m.Id, _signer.Key("ocr")).IsValid));

        Assert.Equal(EnableResult.Enabled, bought);
        Assert.Equal(EnableResult.NotFound, await manager.EnableAsync("nothing", NoPurchase));
    }

    [Fact]
    public async Task TrialGivesAccessUntilItEnds()
    {
        WriteExtension(Installed, "ocr", ""","isPaid":true,"trialDays":7""");
        var manager = Manager();
        var ocr = manager.Extensions.Single().Manifest;
        var changes = 0;
        // Counts Changed events so the test can see that enforcement announces the switch-off.
        manager.Changed += () => changes++;

        Assert.True(manager.OffersTrial(ocr));
        Assert.Equal(TrialStatus.Active, manager.StartTrial(ocr).Status);
        Assert.Equal(EnableResult.Enabled, await manager.EnableAsync("ocr", NoPurchase));

        // Exactly seven days on reaches the trial's end, which already counts as expired.
        _clock = _clock.AddDays(7);
        // Reset so only events raised by EnforceAccess are counted, not those from enabling.
        changes = 0;
        manager.EnforceAccess();

        Assert.False(manager.IsEnabled("ocr"));
        Assert.Equal(1, changes);
        Assert.Equal(EnableResult.LicenseRequired, await manager.EnableAsync("ocr", _ => Task.FromResult(false)));
    }

    [Fact]
    public async Task ExtensionWhoseAccessLapsedIsSwitchedOffAtStart()
    {
        WriteExtension(Installed, "ocr", ""","isPaid":true,"trialDays":7""");
        var manager = Manager();
        manager.StartTrial(manager.Extensions.Single().Manifest);
        await manager.EnableAsync("ocr", NoPurchase);
        manager.Dispose();

        // Eight days puts the trial past its end before the next manager starts.
        _clock = _clock.AddDays(8);
        var next = Manager();
        next.StartEnabled();

        Assert.False(next.IsEnabled("ocr"));
        // Another fresh manager shows that StartEnabled saved the switch-off to state.json.
        Assert.False(Manager().IsEnabled("ocr"));
    }

    [Fact]
    public async Task MissingEntryFailsToStartAndStaysOff()
    {
        // A background extension with no run.sh, so launching its Entry must fail.
        WriteExtension(Installed, "broken", ""","background":true""", entry: false);
        var manager = Manager();

        // A failed start leaves the extension switched off rather than enabled but not running.
        Assert.Equal(EnableResult.StartFailed, await manager.EnableAsync("broken", NoPurchase));
        Assert.False(manager.IsEnabled("broken"));
    }

    [Fact]
    public async Task OpenUiStartsEntryWithItsArgsWhileTheExtensionIsOn()
    {
        var folder = WriteExtension(Installed, "notes", ""","ui":{"label":"Open notes","args":"--window"}""");
        var manager = Manager();

        // OpenUi refuses while the extension is off; it only launches once enabled.
        Assert.False(manager.OpenUi("notes"));
        await manager.EnableAsync("notes", NoPurchase);
        Assert.True(manager.OpenUi("notes"));

        var window = (await Started(folder)).Single();
        // The ui args reach the script as $*, so the started line is the process id followed by "
        // --window".
        Assert.EndsWith(" --window", window);
        manager.Disable("notes");
        // Disabling also ends the window process opened through OpenUi.
        Assert.False(Running(window));
    }

    [Fact]
    public async Task UninstallRemovesPerUserExtensionsOnly()
    {
        var folder = WriteExtension(Installed, "clock", ""","background":true""");
        var shipped = WriteExtension(Shipped, "notes");
        var manager = Manager();
        await manager.EnableAsync("clock", NoPurchase);
        var pid = (await Started(folder)).Single();

        // notes lies in Shipped, which is not the install directory, so it cannot be uninstalled
        // and its folder stays.
        Assert.False(manager.CanUninstall("notes"));
        Assert.False(manager.Uninstall("notes").Ok);
        Assert.True(Directory.Exists(shipped));

        Assert.True(manager.CanUninstall("clock"));
        Assert.True(manager.Uninstall("clock").Ok);
        Assert.False(Directory.Exists(folder));
        // Uninstalling a running extension ends its process as well as deleting its folder.
        Assert.False(Running(pid));
        Assert.Equal(["notes"], manager.Extensions.Select(e => e.Manifest.Id));
        Assert.False(Manager().IsEnabled("clock"));
    }

    [Fact]
    public void LaterFolderReplacesEarlierCopyAndUnreadableManifestsAreSkipped()
    {
        // The same id in both folders; Installed comes later in the search list, so its 1.1 copy
        // should be the one kept.
        WriteExtension(Shipped, "clock", version: "1.0");
        var update = WriteExtension(Installed, "clock", version: "1.1");
        // A manifest holding only "{" cannot be parsed; Assert.Single below shows the bad folder
        // is left out of the list rather than failing the scan.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Shipped, "bad")).FullName, "manifest.json"), "{");

        var clock = Assert.Single(Manager().Extensions);

        Assert.Equal(update, clock.Directory);
        Assert.Equal(new Version(1, 1), clock.Manifest.Version);
    }
}
