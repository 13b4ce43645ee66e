namespace Wpf.Ui.Abstractions.Controls;

/// <summary>
/// Marks objects that take part in navigation.
/// </summary>
public interface INavigationAware
{
}
