using System.Threading.Tasks;

namespace Wpf.Ui.Abstractions.Controls;

/// <summary>
/// Interface for objects that are aware of navigation parameters.
/// </summary>
public interface INavigationParameterAware : INavigationAware
{
    /// <summary>
    /// Executes the action when the navigation is transitioned to the instance which implements this interface.
    /// </summary>
    Task OnNavigatedToAsync(object parameter);
}
