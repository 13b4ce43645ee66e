namespace Wpf.Ui.Controls;

/// <summary>
/// Specifies a layout breakpoint.
/// </summary>
public enum Breakpoint
{
    /// <summary>Extra small.</summary>
    Xs,

    /// <summary>Small.</summary>
    Sm,

    /// <summary>Medium.</summary>
    Md,

    /// <summary>Large.</summary>
    Lg,
}
