using Microsoft.Win32;
using System.Text.Json;

namespace PriraVia.Core.Licensing;

public enum TrialStatus { NotStarted, Active, Expired }

/// <summary>
/// Ends is null only when NotStarted. DaysLeft is 0 once Expired or when there is no trial period.
/// </summary>
public readonly record struct TrialInfo(TrialStatus Status, int DaysLeft, DateTimeOffset? Ends);

/// <summary>
/// Free trial for an extension. The clock starts the first time `Start` is called.
///
/// Anti-reset: the start date is recorded in TWO places — a local file and the user's
/// Registry — and trial state uses whichever one is EARLIER. Deleting either alone does
/// nothing: the other still remembers the start, so the trial keeps its original
/// date instead of starting over. The expiry date is fixed at the first (earliest) start.
/// </summary>
public sealed class TrialService
{
    public static bool Available => false;
    private const string RegistryPath = @"Software\PriraVia\Trials";
    private readonly object _gate = new();
    private readonly string _storePath;
    private readonly bool _useRegistry;
    private readonly Func<DateTimeOffset> _clock;
    private Store _store;

    public TrialService(string storePath, bool useRegistry = true, Func<DateTimeOffset>? clock = null)
    {
        _storePath = storePath;
        _useRegistry = useRegistry;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _store = Load();
    }

    /// <summary>
    /// Current trial state for `extensionId`. Never starts the clock, only
    /// reads it. Returns NotStarted with the full window if `Start` hasn't been
    /// called yet.
    /// </summary>
    public TrialInfo Get(string extensionId, int trialDays)
    {
        if (trialDays <= 0)
            return new TrialInfo(TrialStatus.NotStarted, 0, null);
        lock (_gate)
        {
            // The start is the earlier of the file and Registry records, so removing one of them
            // does not move it.
            var start = StartedAt(extensionId);
            if (start is null)
                return new TrialInfo(TrialStatus.NotStarted, trialDays, null);

            // Now() never goes below the largest time already seen, so turning the clock back
            // cannot add days.
            var now = Now();
            var ends = start.Value.AddDays(trialDays);
            if (now >= ends)
                return new TrialInfo(TrialStatus.Expired, 0, ends);

            // Partial days round up. For example, with 2.1 days left this gives 3, and 0.01 days
            // gives 1 until Expired takes over.
            var daysLeft = (int)Math.Ceiling((ends - now).TotalDays);
            return new TrialInfo(TrialStatus.Active, daysLeft, ends);
        }
    }

    /// <summary>
    /// Starts the trial clock for `extensionId` if it hasn't already been started, and
    /// returns current state either way — always Active or Expired afterwards (never
    /// NotStarted), unless `trialDays <= 0` (no trial period at all → NotStarted).
    /// </summary>
    public TrialInfo Start(string extensionId, int trialDays)
    {
        if (trialDays <= 0)
            return new TrialInfo(TrialStatus.NotStarted, 0, null);
        lock (_gate)
        {
            // This checks both stores, so a start surviving in only one of them is not overwritten
            // with a later date.
            if (StartedAt(extensionId) is null)
            {
                var now = Now();
                // Both stores are written while the lock is held. Get is called after the lock is
                // released, and it takes the lock again itself.
                _store.Started[extensionId] = now;
                if (_useRegistry) WriteRegistry(extensionId, now);
                Save();
            }
        }
        return Get(extensionId, trialDays);
    }

    /// <summary>
    /// Trial-time check used instead of DateTimeOffset.UtcNow. Genuine clock movement
    /// always advances; if the clock moves BACKWARDS below the largest time seen so
    /// far, this returns that largest time instead — trial day-counts compare start
    /// dates against `Now()`, so this is what stops a "set the date back a week to
    /// stretch the trial" hack. The largest value seen is also persisted (throttled to
    /// at most once per 10 min of real progress, so normal use doesn't hammer disk).
    /// </summary>
    private DateTimeOffset Now()
    {
        var real = _clock();
        // If the clock is behind the high-water mark, that mark is returned. It is not updated or
        // saved in this case.
        if (_store.LastSeen is { } last && last > real)
            return last;
        // The mark is persisted only after more than 10 minutes of forward movement. A restart can
        // therefore lose up to 10 minutes of it.
        if (_store.LastSeen is null || real - _store.LastSeen.Value > TimeSpan.FromMinutes(10))
        {
            _store.LastSeen = real;
            Save();
        }
        return real;
    }

    private DateTimeOffset? StartedAt(string id)
    {
        // Either store alone is enough. When both are present, the earlier date wins.
        var file = _store.Started.TryGetValue(id, out var s) ? s : (DateTimeOffset?)null;
        var registry = _useRegistry ? ReadRegistry(id) : null;
        if (file is null) return registry;
        if (registry is null) return file;
        return file < registry ? file : registry;
    }

    // Recorded under HKEY_CURRENT_USER, deliberately: the trial file is easy for a
    // careful buyer to find and delete by hand, and the Registry is separate enough that
    // clearing one still leaves the other. (HKEY_LOCAL_MACHINE would need administrator
    // rights — a trial has to be recordable without a UAC prompt.)
    private static DateTimeOffset? ReadRegistry(string id)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // The value was written with the "O" format. RoundtripKind keeps its offset when read
            // back, and anything unparsable counts as absent.
            return key?.GetValue(id) is string s && DateTimeOffset.TryParse(s, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                ? t : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    private static void WriteRegistry(string id, DateTimeOffset when)
    {
        // Registry failures are ignored, so the file record alone still holds the start.
        try { using var key = Registry.CurrentUser.CreateSubKey(RegistryPath); key.SetValue(id, when.ToString("O")); }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }

    private Store Load()
    {
        try
        {
            // A missing or corrupt file starts empty. Any start kept in the Registry still applies
            // through StartedAt.
            if (File.Exists(_storePath))
                return JsonSerializer.Deserialize<Store>(File.ReadAllText(_storePath)) ?? new Store();
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return new Store();
    }

    // Best-effort; Now() keeps the high-water mark in memory even when this cannot reach disk.
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
            File.WriteAllText(_storePath, JsonSerializer.Serialize(_store));
        }
        catch (IOException) { }
    }

    private sealed class Store
    {
        public DateTimeOffset? LastSeen { get; set; }
        /// <summary>
        /// Ids match case-insensitively, like the Ext comparison in LicenseVerifier.
        /// Deserialization replaces this dictionary, so ids loaded from the file compare ordinally.
        /// </summary>
        public Dictionary<string, DateTimeOffset> Started { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
