/*
 * Reads system theme state: theme file name, high contrast flag and raw light-theme values.
 */
namespace Wpf.Ui.Appearance;

internal interface ISystemThemeSource
{
    string CurrentThemeFileName { get; }
    bool IsHighContrastActive { get; }
    object? RawAppsUseLightTheme { get; }
    object? RawSystemUsesLightTheme { get; }
}
