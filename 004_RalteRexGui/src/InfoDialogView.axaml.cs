using Avalonia.Controls;

namespace RalteRex.Gui;

/// <summary>
/// Информационный диалог с одной кнопкой "Ок".
/// </summary>
public partial class InfoDialogView : UserControl
{
    public InfoDialogView()
    {
        // Loads the markup, where the only button closes the host with true.
        InitializeComponent();
    }
}
