/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace RalteRex.CommonPlugins.Triggers.MotionDetected;

internal partial class MotionDetectedControl : UserControl
{
    public MotionDetectedControl()
        => InitializeComponent();
}
