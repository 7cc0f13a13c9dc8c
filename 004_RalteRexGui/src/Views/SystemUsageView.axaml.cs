using Avalonia.Controls;

namespace RalteRex.Gui.Views;

/// <summary>
/// Compact usage panel: captions, values, progress bars and detail lines bound to
/// <see cref="ApplicationRoot.SystemUsageViewModel"/> (this app's CPU, memory, system commit and recording disk).
/// </summary>
public partial class SystemUsageView : UserControl
{
    /// <summary>
    /// Bindings in the markup are compiled against SystemUsageViewModel, so it must be the
    /// DataContext.
    /// </summary>
    public SystemUsageView()
    {
        InitializeComponent();
    }
}
