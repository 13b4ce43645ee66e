namespace Wpf.Ui.Controls;

/// <summary>
/// Specifies how a new dialog is handled while another dialog is open.
/// </summary>
public enum ContentDialogAdmissionPolicy
{
    /// <summary>Replace the currently open dialog.</summary>
    Replace,

    /// <summary>Reject the new dialog.</summary>
    Reject,

    /// <summary>Queue the new dialog.</summary>
    Queue,
}
