/*
 * Holds a detected ONVIF device's name and address for the credentials step.
 */
namespace RalteRex.Gui.AddCamera.ViewModels;

public class OnvifDeviceViewModel
{
    public string Name { get; set; } = string.Empty;

    public string Ip { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;
}
