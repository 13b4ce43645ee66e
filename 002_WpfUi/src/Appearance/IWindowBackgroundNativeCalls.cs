/*
 * Declares native window operations for applying or removing dark mode and backdrops and removing
 * the title bar background, each returning a bool.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

internal interface IWindowBackgroundNativeCalls
{
    bool ApplyWindowDarkMode(Window window);
    bool RemoveWindowDarkMode(Window window);
    bool ApplyBackdrop(Window window, WindowBackdropType backdropType);
    bool RemoveBackdrop(Window window);
    bool RemoveTitlebarBackground(Window window);
}
