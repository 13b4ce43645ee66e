/*
 * Frees native icon handles with DestroyIcon through one shared instance behind an interface.
 */
namespace Wpf.Ui.Tray;
//保持图标清理调用可测试
internal sealed class User32NativeIconHandleGateway : INativeIconHandleGateway
{
    public static User32NativeIconHandleGateway Instance { get; } = new();

    /// <summary>
    /// DestroyIcon's result is passed back unchanged.
    /// </summary>
    public bool Destroy(nint handle) => Interop.User32.DestroyIcon(handle);
}
