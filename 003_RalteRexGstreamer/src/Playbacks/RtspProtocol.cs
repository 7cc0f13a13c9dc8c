namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// The RTSP transport an rtspsrc uses.
/// </summary>
public enum RtspProtocol
{
    /// <summary>
    /// The numeric values are passed on as the transport setting, so they must not be renumbered.
    /// </summary>
    Tcp = 1,

    Udp = 7
}
