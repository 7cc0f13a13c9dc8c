/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RalteRex.Gui.EditCameras.Views;

public partial class EditCamerasView : UserControl
{

    public EditCamerasView()
    {
        // Loads the controls declared in the XAML into this view.
        InitializeComponent();
    }

}
