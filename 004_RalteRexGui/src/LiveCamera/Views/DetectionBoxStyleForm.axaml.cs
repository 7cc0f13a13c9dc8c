/*
 * Code-behind for a user control whose layout comes from XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class DetectionBoxStyleForm : UserControl
{
    public DetectionBoxStyleForm()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
