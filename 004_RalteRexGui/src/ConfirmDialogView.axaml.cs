using Avalonia.Controls;

namespace RalteRex.Gui;

/// <summary>
/// Confirm dialog with accept and cancel buttons
/// </summary>
public partial class ConfirmDialogView : UserControl
{
    public ConfirmDialogView()
    {
        // Loads the markup, where accept closes the host with true and cancel with false.
        InitializeComponent();
    }
}
