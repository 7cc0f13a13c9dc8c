/*
 * Immutable record holding four strings describing one device.
 */
namespace RalteRex.Gui.Onvif;

/// <summary>
/// Positional record: instances with equal strings compare equal.
/// </summary>
public sealed record OnvifDeviceInfo(string Manufacturer, string Model, string Firmware, string Serial);
