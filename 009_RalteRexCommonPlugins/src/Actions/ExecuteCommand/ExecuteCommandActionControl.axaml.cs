/*
 * Code-behind for the command action's Avalonia control; the constructor only loads its markup.
 */
using Avalonia.Controls;

namespace RalteRex.CommonPlugins.Actions.ExecuteCommand;

public partial class ExecuteCommandActionControl : UserControl
{
    public ExecuteCommandActionControl()
    {
        InitializeComponent();
    }
}
