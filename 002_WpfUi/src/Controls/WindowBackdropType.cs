namespace Wpf.Ui.Controls;

/// <summary>
/// Specifies the backdrop drawn behind a window.
/// </summary>
public enum WindowBackdropType
{
    /// <summary>No backdrop.</summary>
    None,

    /// <summary>The system chooses the backdrop.</summary>
    Auto,

    /// <summary>Mica backdrop.</summary>
    Mica,

    /// <summary>Acrylic backdrop.</summary>
    Acrylic,

    /// <summary>Tabbed backdrop.</summary>
    Tabbed,
}
