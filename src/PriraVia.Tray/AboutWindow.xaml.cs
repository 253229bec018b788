/*
 * Shows the running build's version, extension count, build configuration, platform and per-user
 * data folder. The text fields are filled once in the constructor, and the same facts are kept as
 * one plain-text block for the copy button. Opening the data folder creates it before Explorer is
 * launched on it, and a clipboard failure is reported in the status text instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace PriraVia.Tray;

/// <summary>
/// The small About window: version, what's installed, where data lives, and a copy
/// button for bug reports. Follows the app theme.
/// </summary>
public partial class AboutWindow : FluentWindow
{
    private readonly string _dataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraVia");

    private string _details = "";

    public AboutWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ThemeService.Register(this);

        var version = Version();
        // When paid extensions are hidden, the filter keeps only free ones, so paid is 0 and the
        // shorter wording is used. With 3 free and 2 paid shown, the text reads "5 installed (3
        // free, 2 paid)".
        var all = App.Manager.Extensions.Where(e => HubOptions.ShowPaidExtensions || !e.Manifest.IsPaid).ToList();
        var free = all.Count(e => !e.Manifest.IsPaid);
        var paid = all.Count - free;
        var extensions = HubOptions.ShowPaidExtensions
            ? $"{all.Count} installed ({free} free, {paid} paid)"
            : $"{all.Count} installed";
        var platform = $"{RuntimeInformation.OSDescription}, .NET {Environment.Version}";

        VersionText.Text = "Version " + version;
        ExtensionsText.Text = extensions;
        BuildText.Text = BuildProfile.Configuration;
        PlatformText.Text = platform;
        DataText.Text = _dataDir;
        _details = $"PriraVia {version}\nExtensions: {extensions}\nBuild: {BuildProfile.Configuration}\nPlatform: {platform}\nData: {_dataDir}";
    }

    private static string Version()
    {
        // Build metadata after a plus sign is cut off, so "2.1.0+abc" becomes "2.1.0". Without the
        // attribute it falls back to the three-part assembly version, then to "1.0.0".
        var v = typeof(AboutWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0];
        return v ?? (typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    }

    private void OnOpenData(object sender, RoutedEventArgs e)
    {
        // Creating the folder first lets Explorer open it even before anything has been written
        // there.
        Directory.CreateDirectory(_dataDir);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _dataDir + "\"") { UseShellExecute = true });
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_details);
            StatusText.Text = "Copied. Paste it when you ask for help.";
        }
        catch (COMException)
        {
            StatusText.Text = "Couldn't reach the clipboard. Try again.";
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
