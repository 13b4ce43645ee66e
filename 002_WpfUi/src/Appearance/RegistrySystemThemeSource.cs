/*
 * Reads theme state from current-user registry keys and from WPF's high contrast system parameter,
 * recomputing each value on every property access.
 */
using Microsoft.Win32;

namespace Wpf.Ui.Appearance;

internal sealed class RegistrySystemThemeSource : ISystemThemeSource
{
    /// <summary>
    /// The "aero.theme" default applies only when the key exists without this value; a missing key
    /// yields null, and any null or non-string result becomes an empty string.
    /// </summary>
    public string CurrentThemeFileName =>
        Registry.GetValue(
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes",
            "CurrentTheme",
            "aero.theme"
        ) as string ?? string.Empty;

    public bool IsHighContrastActive => System.Windows.SystemParameters.HighContrast;

    /// <summary>
    /// Returned unconverted, so callers must handle a missing key (null) or a non-integer value.
    /// </summary>
    public object? RawAppsUseLightTheme =>
        Registry.GetValue(
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme",
            1
        );

    public object? RawSystemUsesLightTheme =>
        Registry.GetValue(
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "SystemUsesLightTheme",
            1
        );
}
