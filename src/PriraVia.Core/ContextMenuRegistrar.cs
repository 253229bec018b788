using Microsoft.Win32;

namespace PriraVia.Core;

/// <summary>
/// Adds an extension's entries to Explorer's classic file menu ("Show more options"), one key per
/// entry under HKEY_CURRENT_USER\Software\Classes\*\shell named "PriraVia.{extension id}.{n}",
/// whose default value is the label and whose command subkey runs the extension's Entry.
/// Where there is no Registry it does nothing.
/// </summary>
public static class ContextMenuRegistrar
{
    private const string ShellPath = @"Software\Classes\*\shell";
    private const string Prefix = "PriraVia.";

    public static void Register(string extensionId, string entryPath, IEnumerable<ContextMenuEntry> entries)
    {
        Unregister(extensionId);
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var n = 0;
            foreach (var entry in entries)
            {
                using var key = Registry.CurrentUser.CreateSubKey($@"{ShellPath}\{Prefix}{extensionId}.{n++}");
                key.SetValue("", entry.Label);
                using var command = key.CreateSubKey("command");
                command.SetValue("", $"\"{entryPath}\" {entry.Args}".TrimEnd());
            }
        }
        // Like the trial's Registry record: a failure here leaves the extension running without its entries.
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }

    /// <summary>Removes one extension's keys; the number after its id keeps "a" from matching "a.b".</summary>
    public static void Unregister(string extensionId)
    {
        var own = Prefix + extensionId + ".";
        Remove(name => name.StartsWith(own, StringComparison.OrdinalIgnoreCase) && int.TryParse(name[own.Length..], out _));
    }

    /// <summary>Removes every key this class wrote (PriraVia --cleanup).</summary>
    public static void UnregisterAll() => Remove(name => name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));

    private static void Remove(Func<string, bool> ours)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var shell = Registry.CurrentUser.OpenSubKey(ShellPath, writable: true);
            if (shell is null) return;
            foreach (var name in shell.GetSubKeyNames().Where(ours))
                shell.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
