namespace Wpf.Ui.Controls;

/// <summary>
/// Specifies visibility behavior for scroll viewer content.
/// </summary>
public enum ContentScrollViewerVisibility
{
    /// <summary>Automatic.</summary>
    Auto,

    /// <summary>Always visible.</summary>
    Visible,

    /// <summary>Hidden.</summary>
    Hidden,
}
