/*
 * Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace RalteRex.Gui.Training.Views;

public partial class TrainedModelsView : UserControl
{
    public TrainedModelsView()
    {
        // Must run before any named child control is used.
        this.InitializeComponent();
    }
}
