namespace RalteRex.Gstreamer.Devices;

/// <summary>
/// A video capture device as seen by GStreamer's device monitor.
/// </summary>
public sealed record UsbCameraDevice(
    /// <summary>
    /// The identifier to hand GStreamer. For the Windows providers this is the
    /// Media Foundation symbolic link / DirectShow moniker.
    /// </summary>
    string DevicePath,
    string DisplayName,
    UsbCameraApi Api,
    IReadOnlyList<UsbCameraFormat> Formats)
{
    /// <summary>
    /// True when the device reported its own identifier. Devices that did not
    /// fall back to their display name as path.
    /// </summary>
    public bool HasStableId => !string.Equals(DevicePath, DisplayName, StringComparison.Ordinal);

    /// <summary>
    /// Preference between providers describing the same camera.
    /// </summary>
    internal int ProviderRank => Api switch
    {
        UsbCameraApi.MediaFoundation => 3,
        UsbCameraApi.DirectShow => 2,
        UsbCameraApi.KernelStreaming => 1,
        _ => 0,
    };

    /// <summary>Readable name of the provider the device was found through.</summary>
    public string ApiName => Api switch
    {
        UsbCameraApi.MediaFoundation => "Media Foundation",
        UsbCameraApi.KernelStreaming => "Kernel Streaming",
        UsbCameraApi.DirectShow => "DirectShow",
        _ => "Unknown",
    };

    /// <summary>
    /// The format reached for when no explicit preference has been chosen.
    /// </summary>
    public UsbCameraFormat? PreferredFormat =>
        Formats
            .OrderByDescending(f => f.HasFrameRate && f.Fps >= UsableFps)
            .ThenByDescending(f => f.Pixels)
            .ThenByDescending(f => f.Fps)
            .ThenByDescending(f => MediaTypeRank(f.MediaType))
            .FirstOrDefault();

    /// <summary>
    /// Frame rate below which a format is not preferred for live output.
    /// </summary>
    private const double UsableFps = 15.0;

    /// <summary>
    /// Breaks ties between transports that carry the same picture: compressed
    /// streams first, then JPEG, then raw.
    /// </summary>
    private static int MediaTypeRank(string mediaType) => mediaType switch
    {
        UsbCameraFormat.MediaTypeH264 => 3,
        UsbCameraFormat.MediaTypeH265 => 3,
        UsbCameraFormat.MediaTypeJpeg => 2,
        _ => 1,
    };
}

/// <summary>
/// A <see cref="UsbCameraDevice"/> bound to the native device object it was
/// described from, for downstream provider selection.
/// </summary>
internal sealed record ResolvedUsbCameraDevice(
    UsbCameraDevice Info,
    Gst.Device Native)
{
    /// <summary>
    /// Asks the native device for its source element rather than constructing
    /// a provider directly, so the device's own settings come with it.
    /// </summary>
    public Gst.Element CreateSourceElement(string name)
    {
        // The element name is passed through as given; a zero handle is the only failure signal,
        // so it becomes an exception here rather than a null element downstream.
        IntPtr handle = Helpers.GstNativeMethods.gst_device_create_element(Native.Handle, name);
        // The wrapper is obtained through GLib's object lookup so an existing managed proxy for
        // the handle is reused instead of a second one being created.
        return handle == IntPtr.Zero
            ? throw new InvalidOperationException($"Failed to create a source element for {Info.DisplayName}")
            : (Gst.Element)GLib.Object.GetObject(handle);
    }
}
