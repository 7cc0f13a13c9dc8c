/*
 * Builds the ONVIF settings popup on the floating popup base control, setting its own minimum
 * width and height.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalteRex.Gui.Onvif.Views;

/// <summary>
/// Floating ONVIF settings popup.
/// </summary>
public partial class OnvifSettingsPopupControl : global::RalteRex.Gui.Controls.FloatingPopupControl
{
    protected override double MinPopupWidth => 340.0;
    protected override double MinPopupHeight => 260.0;

    public OnvifSettingsPopupControl()
    {
        // Loads the control's XAML-defined content.
        InitializeComponent();
    }
}
