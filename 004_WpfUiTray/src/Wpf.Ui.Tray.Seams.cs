/*
 * Declares the interfaces that stand between tray code and native calls, so tests can replace
 * shell messages, message windows and icon cleanup.
 */
using System.Windows.Interop;

namespace Wpf.Ui.Tray;
//用于通知图标 API 的内部缝隙
internal interface IShellNotifyIconGateway
{
    /// <summary>
    /// Returns whether Shell_NotifyIcon reported success.
    /// </summary>
    bool Send(Interop.Shell32.NIM message, Interop.Shell32.NOTIFYICONDATA data);
}

//创建托盘消息接入窗口
internal interface ITrayHookWindowFactory
{
    ITrayHookWindow Create(string name, nint parent, int elementId);
}

//最小托盘消息窗口接口
internal interface ITrayHookWindow : IDisposable
{
    nint Handle { get; }

    void AddHook(HwndSourceHook hook);

    void RemoveHook(HwndSourceHook hook);
}

//安全销毁本地 HICON
internal interface INativeIconHandleGateway
{
    bool Destroy(nint handle);
}
