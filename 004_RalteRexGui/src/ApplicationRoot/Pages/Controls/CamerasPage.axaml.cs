/*
 * Avalonia user control code-behind whose constructor just loads its AXAML-defined layout.
 */
using Avalonia.Controls;

namespace RalteRex.Gui.ApplicationRoot.Pages.Controls;

public partial class CamerasPage : UserControl
{
    public CamerasPage()
    {
        InitializeComponent();
    }
}
