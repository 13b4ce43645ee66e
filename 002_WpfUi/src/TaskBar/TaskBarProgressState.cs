namespace Wpf.Ui.TaskBar;

/// <summary>
/// Specifies the state of the progress shown on a taskbar button.
/// </summary>
public enum TaskBarProgressState
{
    /// <summary>No progress.</summary>
    None,

    /// <summary>Progress of unknown length.</summary>
    Indeterminate,

    /// <summary>Normal progress.</summary>
    Normal,

    /// <summary>Progress that stopped with an error.</summary>
    Error,

    /// <summary>Paused progress.</summary>
    Paused,
}
