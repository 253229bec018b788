/*
 * Shows one list row per extension, merging the extensions App.Manager already has with those
 * App.Updates lists as not installed, and lets the user toggle, open, update, install or uninstall
 * each one through buttons whose Tag carries the extension id. Refresh rebuilds the whole row list
 * each time it runs. It runs at construction, after every button action, when the filter changes,
 * and whenever the manager or update service raises Changed. The constructor subscribes to those
 * events and the Closed handler removes the subscriptions. Installing a paid extension without
 * access first goes through the modal PurchaseWindow.
 */
using System.Linq;
using System.Windows;
using System.Windows.Shell;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using PriraVia.Core;
using PriraVia.Core.Licensing;
using PriraVia.Core.Updates;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PriraVia.Tray;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Current All, Free or Paid choice, applied in Refresh to both the installed and the
    /// not-installed rows.
    /// </summary>
    private ExtensionFilter _filter = ExtensionFilter.All;
    /// <summary>
    /// Becomes true only after InitializeComponent and the constructor's setup. OnFilterChecked
    /// ignores events while it is false, so a radio checked during InitializeComponent cannot call
    /// Refresh before the window is set up.
    /// </summary>
    private bool _ready;

    public MainWindow()
    {
        InitializeComponent();

        // When paid extensions are hidden, the filter bar is hidden too, so _filter stays All.
        FilterBar.Visibility = HubOptions.ShowPaidExtensions ? Visibility.Visible : Visibility.Collapsed;
        if (!HubOptions.ShowPaidExtensions)
        {
            SubtitleText.Text = "Turn extensions on or off.";
        }
        _ready = true;

        Refresh();
        SyncThemeRadios();
        // Started without awaiting, so the window opens without waiting for the check.
        App.Updates.CheckIfStaleAsync(TimeSpan.FromMinutes(10));

        App.Manager.Changed += OnChanged;
        App.Updates.Changed += OnChanged;
        ThemeService.Changed += SyncThemeRadios;
        // Theme registration waits until the window is loaded.
        Loaded += (_, _) => ThemeService.Register(this);
        // Removing the handlers lets the long-lived services stop calling into a closed window.
        Closed += (_, _) =>
        {
            App.Manager.Changed -= OnChanged;
            App.Updates.Changed -= OnChanged;
            ThemeService.Changed -= SyncThemeRadios;
        };
    }

    /// <summary>
    /// Queues Refresh on this window's Dispatcher, so it runs on the UI thread whichever thread
    /// raised Changed.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Each radio is set from the current mode, so an external theme change also updates the
    /// buttons.
    /// </summary>
    private void SyncThemeRadios()
    {
        LightRadio.IsChecked = ThemeService.Mode == AppThemeMode.Light;
        DarkRadio.IsChecked = ThemeService.Mode == AppThemeMode.Dark;
        SystemRadio.IsChecked = ThemeService.Mode == AppThemeMode.System;
    }

    private void Refresh()
    {
        var mgr = App.Manager;

        // Paid entries are dropped when paid extensions are hidden, then the filter applies. false
        // sorts before true, so free rows come first, then rows are ordered by name ignoring case.
        var installed = mgr.Extensions
            .Where(e => HubOptions.ShowPaidExtensions || !e.Manifest.IsPaid)
            .Where(e => _filter switch
            {
                ExtensionFilter.Free => !e.Manifest.IsPaid,
                ExtensionFilter.Paid => e.Manifest.IsPaid,
                _ => true,
            })
            .OrderBy(e => e.Manifest.IsPaid)
            .ThenBy(e => e.Manifest.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(e =>
            {
                var m = e.Manifest;
                var enabled = mgr.IsEnabled(m.Id);
                var active = mgr.IsActive(m.Id);
                var licensed = mgr.IsLicensed(m);

                // Background extensions read "Running". Others read "Active", with an Explorer
                // hint when they add context-menu entries.
                var surface = m.Background
                    ? "Running"
                    : (m.ContextMenu is { Count: > 0 } ? "Active · right-click in Explorer (Show more options)" : "Active");

                var license = m.IsPaid ? mgr.License(m) : null;
                var isPass = license?.Token?.Plan == LicensePlan.Pass;

                // Days are rounded up with a floor of 1, and only for a licensed pass that has an
                // expiry. For example, 2.1 days left gives 3, 0.2 gives 1, and an expiry already
                // past still gives 1.
                var passDaysLeft = isPass && licensed && license!.Token!.ExpiresAt is { } expires
                    ? Math.Max(1, (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays))
                    : 0;
                var passNote = passDaysLeft > 0
                    ? $"Pass · {passDaysLeft} day{(passDaysLeft == 1 ? "" : "s")} left"
                    : null;

                // Licensed extensions skip the trial lookup and use the default value, so
                // trialNote stays null for them.
                var trial = licensed ? default : mgr.Trial(m);
                var trialNote = trial.Status == TrialStatus.Active
                    ? $"Trial · {trial.DaysLeft} day{(trial.DaysLeft == 1 ? "" : "s")} left"
                    : null;

                // Branches are checked in order. A paid extension that is off with an expired
                // license shows that state even if a trial also ended.
                string status;
                if (enabled)
                {
                    // When both notes exist, the trial note is shown.
                    var note = trialNote ?? passNote;
                    status = (active ? surface : "Enabled, not running") + (note != null ? " · " + note : "");
                }
                else if (!m.IsPaid || licensed)
                {
                    status = "Off";
                }
                else if (license is { Status: LicenseStatus.Expired })
                {
                    // A pass that has lapsed gets its own wording, separate from other expired
                    // licenses.
                    status = isPass ? "Off · 30-day pass ended" : "Off · license expired";
                }
                else if (trial.Status == TrialStatus.Expired)
                {
                    status = "Off · trial ended, license required";
                }
                else if (trial.Status == TrialStatus.Active)
                {
                    status = "Off · " + trialNote;
                }
                else
                {
                    // Off, unlicensed, and no trial started or expired yet.
                    status = mgr.OffersTrial(m)
                        ? $"Off · {m.TrialDays}-day free trial available"
                        : "Off · license required";
                }

                // Unpaid rows read FREE. Paid rows read PASS or LICENSED when licensed, TRIAL when
                // a trial is active, and otherwise plain PRO.
                var tier = !m.IsPaid
                    ? "FREE"
                    : licensed
                        ? (isPass ? "PRO · PASS" : "PRO · LICENSED")
                        : (trial.Status == TrialStatus.Active ? "PRO · TRIAL" : "PRO");

                // Installed rows always show the toggle and never the install button. Open needs
                // both enabled state and a Ui entry in the manifest.
                return new ExtensionRow(
                    Id: m.Id,
                    Name: m.Name,
                    Description: m.Description,
                    Tier: tier,
                    IsPro: m.IsPaid,
                    IsRunning: active,
                    IsInstalled: enabled,
                    StatusText: status,
                    OpenVisibility: enabled && m.Ui != null ? Visibility.Visible : Visibility.Collapsed,
                    OpenLabel: m.Ui?.Label ?? "Open",
                    UpdateVisibility: App.Updates.OfferFor(m.Id) is null ? Visibility.Collapsed : Visibility.Visible,
                    UpdateTooltip: App.Updates.OfferFor(m.Id) is { } offer ? $"Update to {offer.Version}" : "",
                    InstallVisibility: Visibility.Collapsed,
                    InstallLabel: "",
                    UninstallVisibility: mgr.CanUninstall(m.Id) ? Visibility.Visible : Visibility.Collapsed,
                    ToggleVisibility: Visibility.Visible);
            })
            .ToList();

        // Rows for extensions the update service can install but that are not installed yet,
        // filtered the same way as installed ones.
        var notInstalled = App.Updates.NotInstalled()
            .Where(o => HubOptions.ShowPaidExtensions || !o.Manifest.IsPaid)
            .Where(o => _filter switch
            {
                ExtensionFilter.Free => !o.Manifest.IsPaid,
                ExtensionFilter.Paid => o.Manifest.IsPaid,
                _ => true,
            })
            .Select(o => o.Manifest)
            .Select(m =>
            {
                var access = mgr.HasAccess(m);
                var licensed = mgr.IsLicensed(m);

                // Free extensions and paid ones with access just say "Not installed". Otherwise a
                // trial is advertised only if it is offered and not yet started.
                var status = !m.IsPaid || access
                    ? "Not installed"
                    : (mgr.OffersTrial(m) && mgr.Trial(m).Status == TrialStatus.NotStarted
                        ? $"Not installed · {m.TrialDays}-day free trial available"
                        : "Not installed · activate to install");

                return new ExtensionRow(
                    Id: m.Id,
                    Name: m.Name,
                    Description: m.Description,
                    Tier: !m.IsPaid ? "FREE" : (licensed ? "PRO · LICENSED" : "PRO"),
                    IsPro: m.IsPaid,
                    IsRunning: false,
                    IsInstalled: false,
                    StatusText: status,
                    OpenVisibility: Visibility.Collapsed,
                    OpenLabel: "Open",
                    UpdateVisibility: Visibility.Collapsed,
                    UpdateTooltip: "",
                    InstallVisibility: Visibility.Visible,
                    InstallLabel: !m.IsPaid || access ? "Install" : "Activate to install",
                    UninstallVisibility: Visibility.Collapsed,
                    ToggleVisibility: Visibility.Collapsed);
            })
            .ToList();

        // The two lists were sorted separately, so the combined list is sorted again: free first,
        // then by name.
        var rows = installed
            .Concat(notInstalled)
            .OrderBy(r => r.IsPro)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Replacing ItemsSource rebuilds every row from the new list.
        List.ItemsSource = rows;

        // Ignores _filter on purpose. It asks whether any installed extension would be visible at
        // all, so the banner does not appear just because a filter hides rows.
        var anythingVisible = mgr.Extensions.Any(e => HubOptions.ShowPaidExtensions || !e.Manifest.IsPaid);
        // The welcome banner shows only with the All filter, when nothing visible is installed but
        // something can be installed.
        WelcomeBanner.Visibility = !anythingVisible && notInstalled.Count > 0 && _filter == ExtensionFilter.All
            ? Visibility.Visible
            : Visibility.Collapsed;

        EmptyPanel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With All selected, zero rows means neither source produced anything. With Free or Paid,
        // the filter hid every row.
        if (rows.Count == 0 && _filter == ExtensionFilter.All)
        {
            EmptyTitle.Text = "No extensions available";
            EmptyText.Text =
                "PriraVia could not load the extension list. Check your internet connection, "
                + "then close and reopen this window to try again.";
        }
        else
        {
            EmptyTitle.Text = _filter == ExtensionFilter.Paid ? "No paid extensions" : "No free extensions";
            EmptyText.Text = "Choose \"All\" to see every extension.";
        }
    }

    private void OnFilterChecked(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        // The Tag string must name an ExtensionFilter value. Any other tag is ignored and the list
        // is left unchanged.
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out ExtensionFilter f))
        {
            _filter = f;
            Refresh();
        }
    }

    private void OnThemeClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out AppThemeMode mode))
        {
            ThemeService.Set(mode);
        }
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id })
        {
            App.Manager.OpenUi(id);
        }
    }

    /// <summary>
    /// Asks for confirmation, disables the clicked button, installs the offered update and
    /// refreshes. On failure the service's message is shown.
    /// </summary>
    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
        {
            return;
        }
        // The offer is looked up again on click, so a click does nothing if the offer is gone by
        // then.
        var offer = App.Updates.OfferFor(id);
        if (offer is null)
        {
            return;
        }

        // The manifest name is used in the prompt, falling back to the raw id when the extension
        // is not found.
        var name = App.Manager.Extensions.FirstOrDefault(x => x.Manifest.Id == id)?.Manifest.Name ?? id;
        var answer = MessageBox.Show(
            this,
            $"Update {name} to version {offer.Version}?\n\n" +
            "It will be restarted, and any of its open windows will be closed.",
            "PriraVia",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK)
        {
            return;
        }

        ((FrameworkElement)sender).IsEnabled = false;
        var result = await App.Updates.InstallAsync(id);
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "PriraVia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Refresh();
    }

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
        {
            return;
        }
        // The manifest comes from the update service, because the extension is not yet known to
        // the manager.
        var manifest = App.Updates.ManifestFor(id);
        if (manifest is null)
        {
            return;
        }

        // Paid extensions need a license before they can be installed. Ask for
        // it here instead of downloading something the user cannot use.
        if (manifest.IsPaid && !App.Manager.HasAccess(manifest))
        {
            var window = new PurchaseWindow(manifest, App.Licenses, App.Manager) { Owner = this };
            window.ShowDialog();
            // Both the dialog's WasActivated flag and a fresh HasAccess check must pass before the
            // download goes ahead.
            if (!window.WasActivated || !App.Manager.HasAccess(manifest))
            {
                // Refreshes so a trial or license set up in the dialog is still shown when the
                // install is abandoned.
                Refresh();
                return;
            }
        }

        ((FrameworkElement)sender).IsEnabled = false;
        // Only the WPF-UI Button gets the progress text. Other senders are just disabled.
        if (sender is Wpf.Ui.Controls.Button b)
        {
            b.Content = "Installing...";
        }
        var result = await App.Updates.InstallAsync(id);
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "PriraVia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Refresh();
    }

    private async void OnUninstallClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
        {
            return;
        }

        var extension = App.Manager.Extensions.FirstOrDefault(x => x.Manifest.Id == id);
        if (extension is null)
        {
            return;
        }

        var answer = MessageBox.Show(
            this,
            $"Uninstall {extension.Manifest.Name}?\n\nIt will be turned off and its files removed."
            + (extension.Manifest.IsPaid
                ? "\n\nYour license is kept, so you can install it again any time."
                : ""),
            "PriraVia",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK)
        {
            return;
        }

        ((FrameworkElement)sender).IsEnabled = false;
        // Uninstall runs synchronously, so Task.Run moves it off the UI thread. The await resumes
        // on the UI thread for the message box and Refresh.
        var result = await Task.Run(() => App.Manager.Uninstall(id));
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "PriraVia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Refresh();
    }

    /// <summary>
    /// Refresh runs even when the sender has no string Tag and nothing was toggled.
    /// </summary>
    private async void OnToggleClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id })
        {
            await App.ToggleAsync(id);
        }
        Refresh();
    }
}
