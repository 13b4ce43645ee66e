/*
 * Declares taskbar progress updates addressed either by WPF window or by raw window handle,
 * setting the state alone or the state with current and total values.
 */
using System.Windows;

namespace Wpf.Ui.TaskBar;

internal interface INativeTaskBarProgressGateway
{
    bool SetState(Window window, TaskBarProgressState taskBarProgressState);
    bool SetState(nint hWnd, TaskBarProgressState taskBarProgressState);
    bool SetValue(Window window, TaskBarProgressState taskBarProgressState, int current, int total);
    bool SetValue(
        nint hWnd,
        TaskBarProgressState taskBarProgressState,
        int current,
        int total
    );
}
