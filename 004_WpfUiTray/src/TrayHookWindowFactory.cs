/*
 * Builds tray message windows by wrapping TrayHandler creation, so callers depend only on the
 * window interface.
 */
using System.Windows.Interop;

namespace Wpf.Ui.Tray;
internal sealed class TrayHookWindowFactory : ITrayHookWindowFactory
{
    public static TrayHookWindowFactory Instance { get; } = new();

    /// <summary>
    /// The object initializer sets ElementId after construction, so TrayHandler's constructor
    /// cannot see it.
    /// </summary>
    public ITrayHookWindow Create(string name, nint parent, int elementId)
        => new TrayHandler(name, parent)
        {
            ElementId = elementId,
        };
}
