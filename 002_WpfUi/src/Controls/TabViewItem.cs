using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// A tab of a tab view.
/// </summary>
public class TabViewItem : TabItem
{
}
