/*
 * Avalonia user control code-behind whose constructor only loads the control's markup-defined
 * layout.
 */
using Avalonia.Controls;
using RalteRex.Gui.ViewModels.Dialogs;

namespace RalteRex.Gui;

public partial class CameraSetDialogView : UserControl
{
    public CameraSetDialogView()
    {
        InitializeComponent();
    }
}
