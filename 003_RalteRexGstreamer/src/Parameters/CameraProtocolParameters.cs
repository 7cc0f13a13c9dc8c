/*
 * Parameter types describing a camera source: CameraParameters holds a name, path, volume and an
 * optional protocol config, and subclasses of the empty CameraProtocolParameters base carry RTSP,
 * M3U or USB options. For RTSP, Settings is recomputed from Profile plus the Protocol, Latency and
 * AudioEnabled overrides on every read.
 */
using RalteRex.Gstreamer.Devices;
using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Gstreamer.Parameters;

public class CamaraRtspParameters : CameraProtocolParameters
{
    /// <summary>Named RTSP profile each device opts into (<see cref="RtspProfiles"/>).</summary>
    public RtspProfile Profile { get; set; }

    /// <summary>Resolved tuning for <see cref="Profile"/> + the overridable fields below.</summary>
    public RtspProfileSettings Settings => RtspProfiles.Resolve(Profile, Protocol, Latency, AudioEnabled);

    public int Latency { get; set; } = 1000;

    public RtspProtocol Protocol { get; set; } = RtspProtocol.Tcp;

    public bool AudioEnabled { get; set; } = true;
}

public class CameraM3UParamters : CameraProtocolParameters
{
}
public class CameraParameters
{
    public required string Name { get; set; }

    public required string Path { get; set; }

    public int Volume { get; set; } = 100;

    public CameraProtocolParameters? ProtocolConfig { get; set; }

    /// <summary>
    /// Returns a copy with only Path replaced; ProtocolConfig is a reference assignment, so both
    /// copies share the same config object.
    /// </summary>
    public CameraParameters WithUri(string uri)
        => new CameraParameters()
        {
            Name = Name,
            Path = uri,
            Volume = Volume,
            ProtocolConfig = ProtocolConfig
        };
}

public class CameraProtocolParameters
{
}

public class CameraUsbParameters : CameraProtocolParameters
{
    public string? DeviceName { get; set; }

    public UsbCameraFormat Format { get; set; }
}
