/*
 * Code-behind for the Elmerio switch action editor; its constructor loads the matching XAML
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

public partial class ElmerioSwitchActionControl : UserControl
{
    public ElmerioSwitchActionControl()
    {
        this.InitializeComponent();
    }
}
