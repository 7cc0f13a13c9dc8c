/*
 * Avalonia user control code-behind; construction only builds the layout declared in AXAML.
 */
using Avalonia.Controls;

namespace RalteRex.Gui.ApplicationRoot.Pages.Controls;

public partial class EditCamerasPage : UserControl
{
    public EditCamerasPage()
    {
        InitializeComponent();
    }
}
