/*
 * Implements the native window calls by forwarding each one to UnsafeNativeMethods for dark mode
 * or to WindowBackdrop for backdrop and title bar changes, returning that helper's bool unchanged.
 */
using System.Windows;
using Wpf.Ui.Controls;
using Wpf.Ui.Interop;

namespace Wpf.Ui.Appearance;

internal sealed class Win32WindowBackgroundNativeCalls : IWindowBackgroundNativeCalls
{
    public bool ApplyWindowDarkMode(Window window) =>
        UnsafeNativeMethods.ApplyWindowDarkMode(window);

    public bool RemoveWindowDarkMode(Window window) =>
        UnsafeNativeMethods.RemoveWindowDarkMode(window);

    public bool ApplyBackdrop(Window window, WindowBackdropType backdropType) =>
        WindowBackdrop.ApplyBackdrop(window, backdropType);

    public bool RemoveBackdrop(Window window) => WindowBackdrop.RemoveBackdrop(window);

    public bool RemoveTitlebarBackground(Window window) =>
        WindowBackdrop.RemoveTitlebarBackground(window);
}
