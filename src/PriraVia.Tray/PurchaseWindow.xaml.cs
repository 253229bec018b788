/*
 * Modal dialog that MainWindow opens before installing a paid extension the user has no access to.
 * It offers a free trial, purchase links and a license-key box. The constructor decides the
 * wording and which buttons appear from the manager's trial state and the manifest's pricing.
 * WasActivated becomes true only when a trial starts as Active or a key validates; the caller
 * reads it after ShowDialog returns.
 */
using System.Windows;
using PriraVia.Core;
using PriraVia.Core.Licensing;

namespace PriraVia.Tray;

public partial class PurchaseWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly ExtensionManifest _manifest;
    private readonly LicenseService _licenses;
    private readonly ExtensionManager _manager;

    public PurchaseWindow(ExtensionManifest manifest, LicenseService licenses, ExtensionManager manager)
    {
        _manifest = manifest;
        _licenses = licenses;
        _manager = manager;

        InitializeComponent();
        Loaded += (_, _) => ThemeService.Register(this);
        TitleText.Text = "Unlock " + manifest.Name;
        DescText.Text = manifest.Name + " is a Pro extension. Buy a license, or enter the key you already have.";

        var trial = manager.Trial(manifest);
        // The trial panel appears only when a trial is offered and has not started. An expired
        // trial instead changes the description text.
        if (manager.OffersTrial(manifest) && trial.Status == TrialStatus.NotStarted)
        {
            TrialPanel.Visibility = Visibility.Visible;
            TrialButton.Content = $"Start {manifest.TrialDays}-day free trial";
        }
        else if (trial.Status == TrialStatus.Expired)
        {
            DescText.Text =
                $"Your {manifest.TrialDays}-day free trial of {manifest.Name} has ended. " +
                "Buy a license, or enter the key you already have.";
        }

        var price = manifest.Pricing;
        // Each purchase button is hidden when its URL is null or empty, so a null Pricing hides
        // all three. The price is appended only when one is given.
        BuyOnce.Visibility = string.IsNullOrEmpty(price?.OneTimeUrl) ? Visibility.Collapsed : Visibility.Visible;
        BuyOnce.Content = "Buy once" + (price?.OneTimePrice is { } one ? " — " + one : "");

        Subscribe.Visibility = string.IsNullOrEmpty(price?.SubscriptionUrl) ? Visibility.Collapsed : Visibility.Visible;
        Subscribe.Content = "Subscribe" + (price?.SubscriptionPrice is { } sub ? " — " + sub : "");

        PassButton.Visibility = string.IsNullOrEmpty(price?.PassUrl) ? Visibility.Collapsed : Visibility.Visible;
        PassButton.Content = "30-day pass" + (price?.PassPrice is { } pass ? " — " + pass : "");

        // With no purchase option to show, the whole buy panel is hidden, leaving the trial and
        // key entry.
        if (BuyOnce.Visibility == Visibility.Collapsed && Subscribe.Visibility == Visibility.Collapsed
            && PassButton.Visibility == Visibility.Collapsed)
        {
            BuyPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>True when this window closed after a license was activated or a trial was started.</summary>
    public bool WasActivated { get; private set; }

    private void OnStartTrial(object sender, RoutedEventArgs e)
    {
        // The window closes only when the trial comes back Active. Any other status leaves it open
        // with no message.
        var trial = _manager.StartTrial(_manifest);
        if (trial.Status == TrialStatus.Active)
        {
            WasActivated = true;
            Close();
        }
    }

    /// <summary>
    /// Each of these is reachable only from a visible button, and a button is visible only when its
    /// URL is non-empty.
    /// </summary>
    private void OnPass(object sender, RoutedEventArgs e) => App.OpenUrl(_manifest.Pricing!.PassUrl!);
    private void OnBuyOnce(object sender, RoutedEventArgs e) => App.OpenUrl(_manifest.Pricing!.OneTimeUrl!);
    private void OnSubscribe(object sender, RoutedEventArgs e) => App.OpenUrl(_manifest.Pricing!.SubscriptionUrl!);

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        // On failure the window stays open, shows the reason from DescribeFailure, and keeps the
        // typed key for another try.
        var check = _licenses.Activate(_manifest.Id, KeyBox.Text);
        if (check.IsValid)
        {
            WasActivated = true;
            Close();
            return;
        }

        ErrorText.Text = LicenseService.DescribeFailure(check.Status);
        ErrorText.Visibility = Visibility.Visible;
    }
}
