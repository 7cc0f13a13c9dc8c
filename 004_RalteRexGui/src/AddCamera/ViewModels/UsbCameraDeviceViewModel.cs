using RalteRex.Gstreamer.Devices;

namespace RalteRex.Gui.AddCamera.ViewModels;

/// <summary>
/// Display row for the USB camera picker. Wraps a <see cref="UsbCameraDevice"/>
/// with a few derived display properties and the "already added" flag.
/// </summary>
public sealed class UsbCameraDeviceViewModel
{
    public required UsbCameraDevice Device { get; init; }

    public string Name => Device.DisplayName;

    /// <summary>
    /// Falls back to "no modes published" when the device has no preferred format; already-added
    /// devices show that flag instead of the mode.
    /// </summary>
    public string Details
    {
        get
        {
            var format = Device.PreferredFormat;
            var mode = format is null ? "no modes published" : format.ToString();
            return IsAlreadyAdded ? $"{Device.ApiName} - already added" : $"{Device.ApiName} - {mode}";
        }
    }

    public required bool IsAlreadyAdded { get; init; }

    /// <summary>
    /// Devices that are already added cannot be picked again.
    /// </summary>
    public bool IsSelectable => !IsAlreadyAdded;
}
