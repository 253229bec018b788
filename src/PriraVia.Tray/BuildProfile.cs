namespace PriraVia.Tray;

/// <summary>
/// What this build is: its configuration and the switches of its edition, read by HubOptions
/// and the About window.
/// </summary>
public static class BuildProfile
{
#if DEBUG
    public const string Configuration = "Debug";
#else
    public const string Configuration = "Release";
#endif

    /// <summary>This edition shows the paid extensions.</summary>
    public static bool ShowPaidExtensions => true;
}
