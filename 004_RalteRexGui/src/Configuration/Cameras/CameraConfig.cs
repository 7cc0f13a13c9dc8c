/*
 * Configuration for each camera and for the camera list, as it is serialised to JSON. The protocol
 * settings are polymorphic, with a type discriminator that selects RTSP, M3U or USB. RTSP settings
 * can be turned into resolved profile settings.
 */
using System.Text.Json.Serialization;
using RalteRex.Common.Configuration;
using RalteRex.Gstreamer.Devices;
using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Gui.Configuration.Cameras;

public class CameraConfig
{
    public required Guid Id { get; set; }

    public required string Name { get; set; }

    public required string Path { get; set; }

    /// <summary>
    /// Although it has an initialiser, the required modifier still makes object initialisers set
    /// Zones explicitly.
    /// </summary>
    public required ConfigList<CameraZone> Zones { get; set; } = [];

    public int Volume { get; set; } = 100;

    public bool IsSignalLost { get; set; }

    public IReadOnlyList<CameraRect> DetectionAreas { get; set; } = [];

    public CameraProtocolConfig? ProtocolConfig { get; set; }

    public DetectionBoxStyle? DetectionBoxStyle { get; set; }

    public VideoFitMode? VideoFitMode { get; set; }

    /// <summary>
    /// Builds its text from an anonymous object, so it includes only the name, path, zones and
    /// detection areas.
    /// </summary>
    public override string ToString() => new { Name, Path, Zones, DetectionAreas }.ToString() ?? "";
}

public class CameraListConfig
{
    public ConfigList<CameraConfig> Cameras { get; set; } = [];
}

/// <summary>
/// Each subtype is written with its discriminator string and read back by it, so renaming one
/// breaks existing config files.
/// </summary>
[JsonDerivedType(typeof(CameraProtocolRtspConfig), "rtsp")]
[JsonDerivedType(typeof(CameraProtocolM3UConfig), "m3u")]
[JsonDerivedType(typeof(CameraProtocolUsbConfig), "usb")]
public class CameraProtocolConfig;

class CameraProtocolM3UConfig : CameraProtocolConfig;

public class CameraProtocolRtspConfig : CameraProtocolConfig
{
    public RtspProfile Profile { get; set; }
    public int Latency { get; set; } = 1000;
    public RtspProtocol Protocol { get; set; } = RtspProtocol.Tcp;
    public bool AudioEnabled { get; set; } = true;

    /// <summary>
    /// Only Profile is set here; latency, protocol and audio keep their property defaults of 1000,
    /// TCP and enabled.
    /// </summary>
    public static CameraProtocolRtspConfig CreateDefault() => new CameraProtocolRtspConfig()
    {
        Profile = RtspProfile.LowLatency
    };

    /// <summary>
    /// Passes all four RTSP settings to the profile resolver, which produces the settings that are
    /// actually used.
    /// </summary>
    public RtspProfileSettings ResolveSettings() =>
        RtspProfiles.Resolve(Profile, Protocol, Latency, AudioEnabled);
}

public class CameraProtocolUsbConfig : CameraProtocolConfig
{
    public string? DeviceName { get; set; }
    public UsbCameraApi Api { get; set; }
    public UsbCameraFormat Format { get; set; }
}
