using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using PriraVia.Core.Licensing;

namespace PriraVia.Core;

/// <summary>An extension folder (a folder holding manifest.json) and what its manifest says.</summary>
public sealed record InstalledExtension(ExtensionManifest Manifest, string Directory);

/// <summary>
/// Finds the extension folders, remembers which extensions are switched on, starts and stops
/// them, and decides whether a paid one may run (licence or active trial).
/// </summary>
public sealed class ExtensionManager : IDisposable
{
    private const string ManifestFile = "manifest.json";

    private readonly IReadOnlyList<string> _extensionDirs;
    private readonly string _statePath;
    private readonly LicenseService _licenses;
    private readonly TrialService _trials;
    private readonly string _installDirectory;
    private readonly object _gate = new();
    /// <summary>The ids switched on, as kept in the state file.</summary>
    private readonly HashSet<string> _enabled;
    /// <summary>The ids started in this session; a running extension's Explorer entries are registered.</summary>
    private readonly HashSet<string> _started = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Every process the hub started: each Background entry and each window opened with OpenUi.</summary>
    private readonly List<(string Id, Process Process, bool Background)> _processes = [];

    public ExtensionManager(IEnumerable<string> extensionDirs, string statePath, LicenseService licenses,
        TrialService trials, string installDirectory)
    {
        _extensionDirs = extensionDirs.ToList();
        _statePath = statePath;
        _licenses = licenses;
        _trials = trials;
        _installDirectory = installDirectory;
        _enabled = LoadState();
        Extensions = Scan();
    }

    /// <summary>
    /// One item per extension folder, from the folders in the order given; a later folder's copy of
    /// an id replaces an earlier one.
    /// </summary>
    public IReadOnlyList<InstalledExtension> Extensions { get; private set; }

    /// <summary>Raised after each change the window shows; it may come off the UI thread.</summary>
    public event Action? Changed;

    public bool IsEnabled(string id)
    {
        lock (_gate) return _enabled.Contains(id);
    }

    /// <summary>On and started; a Background extension also needs its process still running.</summary>
    public bool IsActive(string id)
    {
        if (Find(id) is not { } extension) return false;
        lock (_gate)
            return _enabled.Contains(id) && _started.Contains(id)
                && (!extension.Manifest.Background
                    || _processes.Any(p => p.Background && Same(p.Id, id) && !p.Process.HasExited));
    }

    public LicenseCheck License(ExtensionManifest m) => _licenses.Check(m.Id);

    public bool IsLicensed(ExtensionManifest m) => License(m).IsValid;

    public TrialInfo Trial(ExtensionManifest m) => _trials.Get(m.Id, m.TrialDays);

    public bool OffersTrial(ExtensionManifest m) => m.IsPaid && m.TrialDays > 0;

    public bool HasAccess(ExtensionManifest m) =>
        !m.IsPaid || IsLicensed(m) || Trial(m).Status == TrialStatus.Active;

    public TrialInfo StartTrial(ExtensionManifest m)
    {
        var trial = _trials.Start(m.Id, m.TrialDays);
        Changed?.Invoke();
        return trial;
    }

    /// <summary>
    /// Starts each switched-on extension that still has access. One whose access lapsed while the
    /// hub was not running is switched off, so the window shows why.
    /// </summary>
    public void StartEnabled()
    {
        foreach (var extension in Extensions.Where(e => IsEnabled(e.Manifest.Id)))
        {
            if (HasAccess(extension.Manifest))
                Start(extension);
            else
                SwitchOff(extension.Manifest.Id);
        }
    }

    /// <summary>
    /// Switches an extension on. A paid one without access first goes through
    /// <paramref name="purchase"/>, and is refused when that did not give access.
    /// </summary>
    public async Task<EnableResult> EnableAsync(string id, Func<ExtensionManifest, Task<bool>> purchase)
    {
        if (Find(id) is not { } extension)
            return EnableResult.NotFound;

        var m = extension.Manifest;
        if (m.IsPaid && !HasAccess(m))
        {
            // Access is checked again rather than trusting the callback's answer.
            await purchase(m);
            if (!HasAccess(m))
                return EnableResult.LicenseRequired;
        }

        if (!Start(extension))
            return EnableResult.StartFailed;

        lock (_gate)
        {
            _enabled.Add(m.Id);
            SaveState();
        }
        Changed?.Invoke();
        return EnableResult.Enabled;
    }

    public void Disable(string id)
    {
        SwitchOff(id);
        Changed?.Invoke();
    }

    /// <summary>Stops and switches off every switched-on paid extension that no longer has access.</summary>
    public void EnforceAccess()
    {
        var lapsed = Extensions
            .Where(e => e.Manifest.IsPaid && IsEnabled(e.Manifest.Id) && !HasAccess(e.Manifest))
            .ToList();
        foreach (var extension in lapsed)
            SwitchOff(extension.Manifest.Id);
        if (lapsed.Count > 0)
            Changed?.Invoke();
    }

    /// <summary>Starts Entry with the Ui arguments, for an extension that is on.</summary>
    public bool OpenUi(string id)
    {
        if (Find(id) is not { Manifest.Ui: { } ui } extension || !IsEnabled(id))
            return false;
        var process = Run(extension, ui.Args);
        if (process is null) return false;
        lock (_gate) _processes.Add((extension.Manifest.Id, process, false));
        return true;
    }

    /// <summary>Only extensions installed per user can be removed; the copies beside the executable stay.</summary>
    public bool CanUninstall(string id) =>
        Find(id) is { } extension
        && string.Equals(Path.GetDirectoryName(Path.GetFullPath(extension.Directory)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(_installDirectory)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Stops it, switches it off and deletes its folder. Its licence is kept.</summary>
    public OperationResult Uninstall(string id)
    {
        if (Find(id) is not { } extension || !CanUninstall(id))
            return new OperationResult(false, "This extension came with PriraVia and can't be uninstalled.");

        SwitchOff(id);
        try
        {
            Directory.Delete(extension.Directory, recursive: true);
            return new OperationResult(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new OperationResult(false,
                $"{extension.Manifest.Name} could not be removed. Close any program using its files and try again.");
        }
        finally
        {
            Extensions = Scan();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Puts a downloaded package in installDirectory/&lt;id&gt; in place of any copy there: the
    /// extension is stopped first and started again if it was on.
    /// </summary>
    internal OperationResult Install(string id, ZipArchive package)
    {
        var target = Path.Combine(_installDirectory, id);
        var wasOn = IsEnabled(id);
        Stop(id);
        try
        {
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);
            package.ExtractToDirectory(target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A half-unpacked folder is not left to be loaded.
            if (Directory.Exists(target))
                try { Directory.Delete(target, recursive: true); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            Extensions = Scan();
            Changed?.Invoke();
            return new OperationResult(false, "The extension could not be installed. Close any program using its files and try again.");
        }

        Extensions = Scan();
        if (wasOn && Find(id) is { } extension)
            Start(extension);
        Changed?.Invoke();
        return new OperationResult(true);
    }

    /// <summary>Ends every process the hub started, and stops what it started.</summary>
    public void Dispose()
    {
        List<string> ids;
        lock (_gate) ids = _started.Concat(_processes.Select(p => p.Id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var id in ids)
            Stop(id);
    }

    internal InstalledExtension? Find(string id) => Extensions.FirstOrDefault(e => Same(e.Manifest.Id, id));

    /// <summary>Extension ids match case-insensitively, like the Ext comparison in LicenseVerifier.</summary>
    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Registers the Explorer entries and, for a Background extension, starts its process. False
    /// when Entry is missing or can't be started.
    /// </summary>
    private bool Start(InstalledExtension extension)
    {
        var m = extension.Manifest;
        lock (_gate)
            if (_started.Contains(m.Id)) return true;

        var entry = Path.Combine(extension.Directory, m.Entry);
        if (string.IsNullOrEmpty(m.Entry) || !File.Exists(entry))
            return false;
        if (m.Background)
        {
            if (Run(extension, null) is not { } process) return false;
            lock (_gate) _processes.Add((m.Id, process, true));
        }

        ContextMenuRegistrar.Register(m.Id, entry, m.ContextMenu ?? []);
        lock (_gate) _started.Add(m.Id);
        return true;
    }

    private static Process? Run(InstalledExtension extension, string? args)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(extension.Directory, extension.Manifest.Entry), args ?? "")
            {
                WorkingDirectory = extension.Directory,
                UseShellExecute = false,
            });
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    /// <summary>Ends the processes the hub started for it, UI ones too, and removes its Explorer entries.</summary>
    private void Stop(string id)
    {
        List<Process> processes;
        lock (_gate)
        {
            _started.Remove(id);
            processes = _processes.Where(p => Same(p.Id, id)).Select(p => p.Process).ToList();
            _processes.RemoveAll(p => Same(p.Id, id));
        }
        foreach (var process in processes)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
            process.Dispose();
        }
        ContextMenuRegistrar.Unregister(id);
    }

    private void SwitchOff(string id)
    {
        Stop(id);
        lock (_gate)
            if (_enabled.Remove(id))
                SaveState();
    }

    private List<InstalledExtension> Scan()
    {
        var found = new List<InstalledExtension>();
        foreach (var dir in _extensionDirs.Where(Directory.Exists))
        {
            foreach (var folder in Directory.GetDirectories(dir).Order(StringComparer.OrdinalIgnoreCase))
            {
                ExtensionManifest? manifest;
                try
                {
                    manifest = JsonSerializer.Deserialize<ExtensionManifest>(
                        File.ReadAllText(Path.Combine(folder, ManifestFile)), ExtensionManifest.JsonOptions);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
                {
                    continue;
                }
                if (manifest is null) continue;

                var extension = new InstalledExtension(manifest, folder);
                var earlier = found.FindIndex(e => Same(e.Manifest.Id, manifest.Id));
                if (earlier >= 0)
                    found[earlier] = extension;
                else
                    found.Add(extension);
            }
        }
        return found;
    }

    /// <summary>The state file is a JSON array of the ids switched on; an unreadable one counts as none.</summary>
    private HashSet<string> LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
                return new HashSet<string>(
                    JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_statePath)) ?? [],
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private void SaveState()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        File.WriteAllText(_statePath, JsonSerializer.Serialize(_enabled.Order(StringComparer.OrdinalIgnoreCase)));
    }
}
