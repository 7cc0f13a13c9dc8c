using RalteRex.Gui.Controls;


namespace RalteRex.Gui.Onvif.Views;

/// <summary>
/// Thin wrapper around <see cref="FloatingPopupControl"/>.
/// </summary>
public partial class OnvifSettingsPopupControl : FloatingPopupControl
{
}
