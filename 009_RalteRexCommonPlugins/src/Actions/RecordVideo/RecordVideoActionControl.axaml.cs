/*
 * Code-behind for the recording action's editor view; it only loads its XAML.
 */
using Avalonia.Controls;

namespace RalteRex.CommonPlugins.Actions.RecordVideo;

public partial class RecordVideoActionControl : UserControl
{
    public RecordVideoActionControl()
    {
        InitializeComponent();
    }
}
