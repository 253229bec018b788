/*
 * Runs the hub from the notification area. Startup first handles a cleanup-only mode and a
 * single-instance check, then builds the licence, extension and update services in that order,
 * because each later service takes the earlier ones. It then starts a daily update timer and an
 * hourly access timer, and creates the tray icon, whose menu is rebuilt whenever the theme
 * changes. The main and About windows are each kept as one reusable instance that is forgotten
 * when closed.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using H.NotifyIcon;
using PriraVia.Core;
using PriraVia.Core.Licensing;
using PriraVia.Core.Updates;

namespace PriraVia.Tray;

/// <summary>
/// The PriraVia desktop agent. It lives in the notification area, loads the extensions
/// the user has switched on, checks for updates in the background and keeps licence
/// access enforced while it runs.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Held for the whole process lifetime and disposed in OnExit.
    /// </summary>
    private Mutex? _singleInstance;
    private TaskbarIcon? _tray;
    private MainWindow? _window;
    private DispatcherTimer? _accessTimer;
    private AboutWindow? _about;

    /// <summary>
    /// Default address of the extension catalogue. Set PRIRAVIA_UPDATE_URL to point elsewhere.
    /// </summary>
    private const string DefaultCatalogUrl = "https://catalog-host.example/updates/catalog.json";

    private DispatcherTimer? _updateTimer;

    /// <summary>
    /// These are assigned during OnStartup and stay null if startup stops early (cleanup mode, a
    /// second instance or a missing key), which is why OnExit uses a null check.
    /// </summary>
    public static ExtensionManager Manager { get; private set; } = null!;
    public static LicenseService Licenses { get; private set; } = null!;
    public static UpdateService Updates { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // --cleanup: remove the registered entries and the downloaded-extensions cache,
        // then exit without starting anything.
        if (e.Args.Contains("--cleanup", StringComparer.OrdinalIgnoreCase))
        {
            ContextMenuRegistrar.UnregisterAll();
            // Only the per-user extension cache is removed. A missing folder or a locked file is
            // ignored, so cleanup still shuts down.
            try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraVia", "extensions"), recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Shutdown();
            return;
        }

        // createdNew is false when another process already holds this name, so the second launch
        // exits without touching any data.
        _singleInstance = new Mutex(true, "PriraVia.SingleInstance", out var createdNew);
        if (!createdNew) { Shutdown(); return; }

        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraVia");
        ThemeService.Initialize(dataDir);

        LicenseVerifier verifier;
        // If the embedded key cannot be loaded, startup stops here, because the same verifier is
        // passed to both the licence service and the update service.
        try { verifier = LicenseVerifier.FromEmbeddedPublicKey(); }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "PriraVia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        Licenses = new LicenseService(verifier, Path.Combine(dataDir, "licenses.json"));

        // The bundled folder comes first and the per-user folder second, with the optional dev
        // folder appended last. The per-user path is also passed to the manager separately.
        var extensionDirs = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "extensions"),       // next to this executable
            Path.Combine(dataDir, "extensions"),                         // per-user installs
        };
        // Optional extra folder for local development: point PRIRAVIA_DEV_DIR at a directory
        // of extension folders and they load like any other.
        var devDir = Environment.GetEnvironmentVariable("PRIRAVIA_DEV_DIR");
        if (!string.IsNullOrEmpty(devDir)) extensionDirs.Add(devDir);

        var trials = new TrialService(Path.Combine(dataDir, "trials.json"));
        Manager = new ExtensionManager(extensionDirs, Path.Combine(dataDir, "state.json"), Licenses, trials,
            Path.Combine(dataDir, "extensions"));
        // The manager must exist before UpdateService is built, because that service receives it.
        Manager.StartEnabled();

        var catalogUrl = Environment.GetEnvironmentVariable("PRIRAVIA_UPDATE_URL");
        var updateUrl = !string.IsNullOrEmpty(catalogUrl) ? catalogUrl : DefaultCatalogUrl;
        // Falls back to version 1.0 when the assembly carries no version.
        var currentVersion = typeof(App).Assembly.GetName().Version ?? new Version(1, 0);
        Updates = new UpdateService(Manager, verifier, updateUrl, currentVersion,
            catalogDirectory: Path.Combine(dataDir, "catalog"), seed: LoadSeed());
        // The first check is started without waiting, so startup continues and the returned task
        // is discarded.
        _ = Updates.CheckAsync();

        // Re-check in the background once a day.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _updateTimer.Tick += (_, _) => _ = Updates.CheckAsync();
        _updateTimer.Start();

        _accessTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        // Repeats access enforcement every hour while the hub runs, so it is not limited to
        // startup.
        _accessTimer.Tick += (_, _) => Manager.EnforceAccess();
        _accessTimer.Start();

        // Menu labels depend on the current theme, so the whole menu is rebuilt on every change.
        ThemeService.Changed += RebuildTrayMenu;

        _tray = new TaskbarIcon
        {
            ToolTipText = "PriraVia",
            Icon = LoadAppIcon(),
            ContextMenu = new ContextMenu(),
        };
        _tray.TrayMouseDoubleClick += (_, _) => ShowWindow();
        // The icon and its empty menu exist before RebuildTrayMenu runs. That method returns early
        // if either is missing.
        _tray.ForceCreate(false);
        RebuildTrayMenu();

        // Both switches may be given together, and each window opens only after the tray is ready.
        if (e.Args.Contains("--show", StringComparer.OrdinalIgnoreCase)) ShowWindow();
        if (e.Args.Contains("--about", StringComparer.OrdinalIgnoreCase)) ShowAbout();
    }

    /// <summary>The catalogue entries embedded in the executable.</summary>
    private static List<ExtensionManifest> LoadSeed()
    {
        try
        {
            // A missing resource gives an empty seed, and so does a null deserialisation result.
            // Only JSON errors are caught here.
            using var stream = typeof(App).Assembly
                .GetManifestResourceStream("PriraVia.extensions.seed.json");
            if (stream is null) return new List<ExtensionManifest>();
            return JsonSerializer.Deserialize<List<ExtensionManifest>>(stream, ExtensionManifest.JsonOptions)
                   ?? new List<ExtensionManifest>();
        }
        catch (JsonException)
        {
            // A damaged or hand-edited seed is not an error worth stopping the hub for.
            return new List<ExtensionManifest>();
        }
    }

    private static Icon LoadAppIcon()
    {
        // A pack URI reads the icon from the application's own resources.
        var uri = new Uri("pack://application:,,,/Assets/PriraVia.ico");
        var info = GetResourceStream(uri);
        return new Icon(info.Stream);
    }

    private void RebuildTrayMenu()
    {
        var menu = _tray?.ContextMenu;
        if (menu == null) return;
        // Clearing first lets the method run on every theme change without duplicating items.
        menu.Items.Clear();

        var open = new MenuItem { Header = "Open PriraVia…" };
        open.Click += (_, _) => ShowWindow();
        menu.Items.Add(open);

        menu.Items.Add(new Separator());

        // Light and dark sit up here where a single click gets them.
        var toggleTheme = new MenuItem { Header = ThemeService.IsDark ? "Switch to light mode" : "Switch to dark mode" };
        toggleTheme.Click += (_, _) => ThemeService.Set(ThemeService.IsDark ? AppThemeMode.Light : AppThemeMode.Dark);
        menu.Items.Add(toggleTheme);

        var themeMenu = new MenuItem { Header = "Theme" };
        foreach (var mode in Enum.GetValues<AppThemeMode>())
        {
            // One entry per enum value, with the current mode checked.
            var item = new MenuItem { Header = mode.ToString(), IsChecked = ThemeService.Mode == mode };
            // mode is a fresh variable on each foreach pass, so each handler sets its own value.
            item.Click += (_, _) => ThemeService.Set(mode);
            themeMenu.Items.Add(item);
        }
        menu.Items.Add(themeMenu);
        menu.Items.Add(new Separator());

        var about = new MenuItem { Header = "About PriraVia…" };
        about.Click += (_, _) => ShowAbout();
        menu.Items.Add(about);

        var exit = new MenuItem { Header = "Exit" };
        exit.Click += (_, _) => Shutdown();
        menu.Items.Add(exit);
    }

    private void ShowAbout()
    {
        // A closed WPF window cannot be shown again, so the Closed handler clears the field and
        // the next request builds a new window. An open window is simply brought to the front.
        if (_about == null)
        {
            _about = new AboutWindow();
            _about.Closed += (_, _) => _about = null;
        }
        _about.Show();
        _about.Activate();
    }

    public void ShowWindow()
    {
        if (_window == null)
        {
            _window = new MainWindow();
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
        _window.Activate();
    }

    /// <summary>One extension's card-header switch: enables through the purchase page,
    /// disables otherwise.</summary>
    public static async Task ToggleAsync(string id)
    {
        // A switch that is on is turned off at once, with no dialog.
        if (Manager.IsEnabled(id))
        {
            Manager.Disable(id);
            return;
        }

        // EnableAsync is given a callback that shows the purchase dialog modally, owned by the
        // main window if one is open, and returns whether activation happened. Of the results,
        // only StartFailed produces a message here.
        var result = await Manager.EnableAsync(id, manifest =>
        {
            var paywall = new PurchaseWindow(manifest, Licenses, Manager)
            {
                Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(),
            };
            paywall.ShowDialog();
            return Task.FromResult(paywall.WasActivated);
        });

        if (result == EnableResult.StartFailed)
            MessageBox.Show("The extension could not be started. Check that its files are intact.",
                "PriraVia", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Opens an https link in the default browser; anything else is ignored.</summary>
    public static void OpenUrl(string url)
    {
        // Relative strings and any non-https scheme, for example "http:" or "file:", open nothing
        // and raise no error.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Extensions are disposed first, then the tray icon, then the mutex handle.
        Manager?.Dispose();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
