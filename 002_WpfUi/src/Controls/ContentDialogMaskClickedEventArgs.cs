/*
 * Routed event arguments that also carry a ContentDialogResult.
 */
using System.Windows;

namespace Wpf.Ui.Controls;
public class ContentDialogMaskClickedEventArgs : RoutedEventArgs
{
    public ContentDialogMaskClickedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }

    /// <summary>
    /// Callers must set this in an object initializer, because it is required.
    /// </summary>
    public required ContentDialogResult Result { get; init; }
}
