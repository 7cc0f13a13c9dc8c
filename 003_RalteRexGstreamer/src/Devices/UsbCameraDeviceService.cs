using NLog;

namespace RalteRex.Gstreamer.Devices;

/// <summary>
/// Enumerates locally attached cameras through GStreamer's own device monitor.
///
/// The monitor reads the same providers the pipelines use at playback, so
/// what is offered here is what GStreamer can open.
/// </summary>
public sealed class UsbCameraDeviceService
{
    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>The gst-plugins-base device class covering capture hardware.</summary>
    private const string VideoSourceClass = "Video/Source";

    /// <remarks>
    /// Serializes enumeration so that only one device monitor runs at a time.
    /// </remarks>
    private static readonly object _enumerationLock = new();

    /// <summary>
    /// Lists USB cameras.
    /// </summary>
    public IReadOnlyList<UsbCameraDevice> GetDevices()
        => [.. Enumerate().Select(d => d.Info)];

    /// <summary>
    /// Finds the device to open for a pipeline uri.
    ///
    /// Matching by path first keeps a persisted camera pinned to the source it
    /// was configured with when several identical units are attached. The name
    /// is the fallback for paths that changed since the camera was stored.
    /// </summary>
    internal ResolvedUsbCameraDevice? Resolve(string devicePath, string? displayName)
    {
        // Every resolve runs a full enumeration, so a camera plugged in after start-up is still
        // found, at the cost of starting the monitor each time.
        var devices = Enumerate();

        // Path comparison ignores case, matching the grouping in deduplication, so a path stored
        // with different casing still resolves to the same device.
        ResolvedUsbCameraDevice? match = devices.FirstOrDefault(
            d => string.Equals(d.Info.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));

        // Without a usable stored name there is no fallback and an unmatched path resolves to
        // null.
        if (match is null && !string.IsNullOrWhiteSpace(displayName))
        {
            // The first device with the name wins; with several identical units attached this may
            // pick a different unit than the one originally configured.
            match = devices.FirstOrDefault(
                d => string.Equals(d.Info.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));

            if (match is not null)
            {
                _logger.Info(
                    "USB camera {0} was not found at its stored device path; matched by name instead (now {1})",
                    displayName,
                    match.Info.DevicePath);
            }
        }

        return match;
    }

    /// <summary>
    /// Runs the monitor once and stops it again before returning.
    /// </summary>
    private static List<ResolvedUsbCameraDevice> Enumerate()
    {
        // The lock covers the whole start, read and stop cycle, so concurrent callers wait rather
        // than running two monitors side by side.
        lock (_enumerationLock)
        {
            Gst.DeviceMonitor? monitor = null;

            try
            {
                monitor = new Gst.DeviceMonitor();
                monitor.AddFilter(VideoSourceClass, null);

                // A monitor that fails to start yields an empty list rather than an exception, so
                // callers cannot tell this from having no cameras.
                if (!monitor.Start())
                {
                    _logger.Warn("Failed to start the GStreamer device monitor; no USB cameras will be listed");
                    return [];
                }

                var devices = new List<ResolvedUsbCameraDevice>();

                foreach (Gst.Device device in monitor.Devices)
                {
                    var info = TryDescribe(device);
                    if (info is not null)
                    {
                        devices.Add(new ResolvedUsbCameraDevice(info, device));
                    }
                }

                // Deduplication runs on the native-bound records so the surviving entry keeps the
                // device object it was described from.
                return Deduplicate(devices);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to enumerate video capture devices");
                // Any failure while listing discards devices already collected; a partial list is
                // never returned.
                return [];
            }
            finally
            {
                // Stop runs on every exit path, including the early return, and its own failure is
                // swallowed so it cannot replace the result or the original exception.
                try { monitor?.Stop(); } catch { }
            }
        }
    }

    /// <summary>
    /// One unit appears once per provider it speaks. Per camera name, each
    /// distinct device path with its own identifier is kept, taking the best
    /// ranked provider first; when no entry has its own identifier, only the
    /// best ranked one is kept.
    /// </summary>
    private static List<ResolvedUsbCameraDevice> Deduplicate(List<ResolvedUsbCameraDevice> devices)
    {
        var result = new List<ResolvedUsbCameraDevice>();

        foreach (var group in devices.GroupBy(d => d.Info.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Ordering by rank before grouping by path makes First in each path group the best
            // provider for that path.
            var usable = group.Where(d => d.Info.HasStableId).OrderByDescending(d => d.Info.ProviderRank).ToList();

            if (usable.Count == 0)
            {
                // Entries without their own identifier carry only the name as path, so they cannot
                // be told apart; one per name is kept.
                result.Add(group.OrderByDescending(d => d.Info.ProviderRank).First());
                continue;
            }

            foreach (var byPath in usable.GroupBy(d => d.Info.DevicePath, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(byPath.First());
            }
        }

        return result;
    }

    private static UsbCameraDevice? TryDescribe(Gst.Device device)
    {
        try
        {
            var name = device.DisplayName;
            var properties = device.Properties;

            // Providers publish their identifier under different properties;
            // the first one present is used.
            var devicePath = ReadString(properties, "device.path")
                          ?? ReadString(properties, "device.strid")
                          ?? ReadString(properties, "device.id")
                          ?? name;

            // Only reached when every property and the display name are missing or blank; such a
            // device has nothing to be addressed by.
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                return null;
            }

            var api = ParseApi(ReadString(properties, "device.api"));
            var formats = ReadFormats(device);

            return new UsbCameraDevice(
                devicePath,
                name ?? devicePath,
                api,
                formats);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Skipping a video capture device that could not be described");
            return null;
        }
    }

    private static string? ReadString(Gst.Structure? properties, string field)
    {
        if (properties is null || !properties.HasField(field))
        {
            return null;
        }

        var value = properties.GetString(field);
        // Blank values count as absent so the identifier chain moves on to the next property.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static UsbCameraApi ParseApi(string? api) => api?.ToLowerInvariant() switch
    {
        "mediafoundation" or "mf" => UsbCameraApi.MediaFoundation,
        "kernelstreaming" or "ks" or "winks" => UsbCameraApi.KernelStreaming,
        "dshow" or "directshow" => UsbCameraApi.DirectShow,
        _ => UsbCameraApi.Unknown,
    };

    private static List<UsbCameraFormat> ReadFormats(Gst.Device device)
    {
        var formats = new List<UsbCameraFormat>();
        var caps = device.Caps;
        // Caps that are ANY or empty describe no concrete format, so the device is listed with no
        // formats.
        if (caps is null || caps.IsAny || caps.IsEmpty)
        {
            return formats;
        }

        Gst.Caps capsForReading;

        try
        {
            // Normalize a copy so the device's own caps are left untouched.
            capsForReading = new Gst.Caps(Helpers.GstNativeMethods.gst_caps_normalize(
                Helpers.GstNativeMethods.gst_caps_copy(caps.Handle)));
        }
        catch (Exception ex)
        {
            // Normalization only splits value lists into one structure each.
            // The caps read fine without it.
            _logger.Warn(ex, "Could not normalize device caps; reading them as published");
            // Falling back to the published caps may leave list or range values in a structure;
            // those fail the integer reads below and are skipped.
            capsForReading = caps;
        }

        for (uint i = 0; i < capsForReading.Size; i++)
        {
            var structure = capsForReading[i];
            if (structure is null)
            {
                continue;
            }

            var mediaType = structure.Name;
            if (!IsSupportedMediaType(mediaType))
            {
                continue;
            }

            if (!structure.GetInt("width", out var width) ||
                !structure.GetInt("height", out var height))
            {
                continue;
            }

            // The return value is ignored; a missing or non-fraction rate leaves zeros, which
            // HasFrameRate treats as unknown.
            structure.GetFraction("framerate", out var fpsNumerator, out var fpsDenominator);

            var rawFormat = mediaType == UsbCameraFormat.MediaTypeRaw
                ? structure.GetString("format")
                : null;

            formats.Add(new UsbCameraFormat(
                mediaType,
                rawFormat,
                width,
                height,
                fpsNumerator,
                fpsDenominator));
        }

        // Distinct relies on record value equality, collapsing identical combinations that
        // normalization produced from different published structures.
        return formats
            .Distinct()
            .OrderByDescending(f => f.Pixels)
            .ThenByDescending(f => f.Fps)
            .ThenBy(f => f.CodecName)
            .ToList();
    }

    private static bool IsSupportedMediaType(string mediaType) =>
        mediaType is UsbCameraFormat.MediaTypeRaw
            or UsbCameraFormat.MediaTypeJpeg
            or UsbCameraFormat.MediaTypeH264
            or UsbCameraFormat.MediaTypeH265;
}
