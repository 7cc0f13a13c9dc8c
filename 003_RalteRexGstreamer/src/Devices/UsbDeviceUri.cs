namespace RalteRex.Gstreamer.Devices;

/// <summary>
/// How a persisted playlist entry points at a local camera.
/// </summary>
public static class UsbDeviceUri
{
    public const string Scheme = "usb://";

    public static bool IsUsbUri(string? path) =>
        path?.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Addresses a device by the path the monitor reported. The path is
    /// escaped so it can be recovered whole.
    /// </summary>
    public static string Create(string devicePath) => Scheme + Uri.EscapeDataString(devicePath);

    /// <returns>The device path the uri addresses, or <c>null</c> when it is not a usb uri.</returns>
    public static string? TryGetDevicePath(string? path)
    {
        if (!IsUsbUri(path))
        {
            return null;
        }

        // Slicing by the scheme length is valid because IsUsbUri already confirmed the prefix, in
        // any case.
        var body = path![Scheme.Length..];

        try
        {
            return Uri.UnescapeDataString(body);
        }
        catch (UriFormatException)
        {
            // A body that cannot be unescaped is returned as written rather than dropped, so a
            // hand-edited entry still resolves.
            return body;
        }
    }

    /// <summary>Friendly name for the configuration UI.</summary>
    public static string ToDisplayString(string? path, string? deviceName = null)
    {
        var devicePath = TryGetDevicePath(path);

        // Anything that is not a usb uri is shown unchanged; a null path shows as an empty string.
        return devicePath is null
            ? path ?? string.Empty
            : !string.IsNullOrWhiteSpace(deviceName)
                ? $"USB camera - {deviceName}"
                : $"USB camera ({Shorten(devicePath)})";
    }

    /// <summary>
    /// Example: a 60-character path shows its first 48 characters followed by "...".
    /// </summary>
    private static string Shorten(string devicePath) =>
        devicePath.Length <= 48 ? devicePath : devicePath[..48] + "...";
}
