/*
 * Avalonia user control whose constructor only builds the layout declared in its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RalteRex.CommonPlugins.Triggers.Schedule
{
    internal partial class ScheduleTriggerControl : UserControl
    {
        public ScheduleTriggerControl()
        {
            // Runs first so that child controls declared in markup exist before use.
            InitializeComponent();
        }
    }
}
