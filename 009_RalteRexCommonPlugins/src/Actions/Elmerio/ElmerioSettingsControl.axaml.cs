/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

public partial class ElmerioSettingsControl : UserControl
{
    public ElmerioSettingsControl()
    {
        InitializeComponent();
    }
}
