namespace Wpf.Ui.Controls;

/// <summary>
/// Specifies which button of a content dialog was chosen.
/// </summary>
public enum ContentDialogResult
{
    /// <summary>No button.</summary>
    None,

    /// <summary>The primary button.</summary>
    Primary,

    /// <summary>The secondary button.</summary>
    Secondary,
}
