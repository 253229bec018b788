using System.Windows;

namespace PriraVia.Tray;

/// <summary>
/// One row of the card's extensions list: the name, a badge / running state,
/// one-line description, status line, on/off state, and the visibility and
/// labels of the row's per-extension actions.
/// </summary>
public sealed record ExtensionRow(
    string Id,
    string Name,
    string Description,
    string Tier,
    bool IsPro,
    bool IsRunning,
    bool IsInstalled,
    string StatusText,
    Visibility OpenVisibility,
    string OpenLabel,
    Visibility UpdateVisibility,
    string UpdateTooltip,
    Visibility InstallVisibility,
    string InstallLabel,
    Visibility UninstallVisibility,
    Visibility ToggleVisibility);
