/*
 * Forwards notify-icon commands to the shell's Shell_NotifyIcon through one shared instance behind
 * an interface.
 */
namespace Wpf.Ui.Tray;
//保持 API 调用可测试
internal sealed class Shell32NotifyIconGateway : IShellNotifyIconGateway
{
    public static Shell32NotifyIconGateway Instance { get; } = new();

    /// <summary>
    /// The shell's success flag is returned unchanged.
    /// </summary>
    public bool Send(Interop.Shell32.NIM message, Interop.Shell32.NOTIFYICONDATA data)
        => Interop.Shell32.Shell_NotifyIcon(message, data);
}
