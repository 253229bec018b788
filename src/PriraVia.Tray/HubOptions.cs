namespace PriraVia.Tray;

/// <summary>
/// Build switches for each edition.
/// </summary>
public static class HubOptions
{
    /// <summary>
    /// Shows the paid extensions when true; when false only free extensions appear in
    /// the window and the About count.
    /// </summary>
    public static bool ShowPaidExtensions { get; } = BuildProfile.ShowPaidExtensions;
}
