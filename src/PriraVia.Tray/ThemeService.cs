/*
 * Keeps one app-wide theme mode, stores it in settings.json in the data directory, and applies it
 * through the WPF UI theme manager. Initialize must run first: it sets the file path, loads the
 * saved mode and applies it. If the file is absent, unreadable or names an unknown mode, Mode
 * stays Dark. Set saves and applies a new mode, then raises Changed. Apply also switches each
 * registered window between following the OS theme and staying pinned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace PriraVia.Tray;

public enum AppThemeMode
{
    Light, Dark, System
}

public enum ExtensionFilter { All, Free, Paid }

/// <summary>
/// Global light/dark/system theme selector. The theme persists in the data
/// directory.
/// </summary>
public static class ThemeService
{
    private sealed record Settings(string Theme);

    private static string _path = "";
    public static AppThemeMode Mode { get; private set; } = AppThemeMode.Dark;
    /// <summary>
    /// Windows that Register has added; each one removes itself on Closed, so Apply loops over a
    /// copy.
    /// </summary>
    private static readonly List<Window> Windows = [];

    public static bool IsDark =>
        ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;

    public static event Action? Changed;

    public static void Initialize(string dataDir)
    {
        _path = Path.Combine(dataDir, "settings.json");
        try
        {
            if (File.Exists(_path))
            {
                Settings? settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_path));
                // The parse ignores case, so "dark" and "DARK" both give Dark, while a name like
                // "Blue" leaves the default.
                if (settings is not null
                    && Enum.TryParse(settings.Theme, true, out AppThemeMode mode))
                {
                    Mode = mode;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Default theme on unreadable settings.
        }

        Apply();
    }

    public static void Set(AppThemeMode mode)
    {
        // Setting the same mode again returns early: nothing is written and Changed does not fire.
        if (mode == Mode)
        {
            return;
        }
        Mode = mode;
        Save();
        Apply();
        Changed?.Invoke();
    }

    public static void Register(Window window)
    {
        // A repeat call adds no second entry and no second Closed handler, but it still refreshes
        // the watch.
        if (!Windows.Contains(window))
        {
            Windows.Add(window);
            window.Closed += (_, _) => Windows.Remove(window);
        }
        UpdateWatch(window);
    }

    private static void Apply()
    {
        switch (Mode)
        {
            case AppThemeMode.Light:
                ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica, true);
                break;
            case AppThemeMode.Dark:
                ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.Mica, true);
                break;
            // System mode, and any value outside the enum, uses the OS theme.
            default:
                ApplicationThemeManager.ApplySystemTheme(true);
                break;
        }
        // Follow the OS theme only in System mode; Light/Dark stay pinned.
        foreach (Window w in Windows.ToArray())
        {
            UpdateWatch(w);
        }
    }

    private static void UpdateWatch(Window window)
    {
        if (Mode == AppThemeMode.System)
        {
            SystemThemeWatcher.Watch(window, WindowBackdropType.Mica, true);
        }
        else
        {
            SystemThemeWatcher.UnWatch(window);
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Stores the enum name, for example {"Theme":"Light"}, which Initialize parses back.
            File.WriteAllText(_path, JsonSerializer.Serialize(new Settings(Mode.ToString())));
        }
        catch (IOException)
        {
            // Non-critical.
        }
    }
}
