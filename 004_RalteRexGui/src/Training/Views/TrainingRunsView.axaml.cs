/*
 * Avalonia user control whose visual content is loaded from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace RalteRex.Gui.Training.Views;

public partial class TrainingRunsView : UserControl
{
    public TrainingRunsView()
    {
        InitializeComponent();
    }
}
