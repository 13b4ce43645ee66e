/*
 * Icon choices for tray balloons; None, being the zero value, is the enum's default.
 */
namespace Wpf.Ui.Tray.Controls;

//通知气泡图标类型
public enum ToolTipIcon
{
    None,

    Info,

    Warning,

    Error,
}
