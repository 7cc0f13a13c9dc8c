using Avalonia.Controls;

namespace RalteRex.Gui.AddCamera.Views;
/// <summary>
/// Add a camera dialog view.
/// </summary>
public partial class AddCameraDialogView : UserControl
{
    /// <summary>
    /// Step switching happens in the XAML data templates, not here.
    /// </summary>
    public AddCameraDialogView()
    {
        // Must run first; it loads the XAML that maps step view models to views.
        InitializeComponent();
    }
}
