using Gst;

namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// Jitter-buffer mode of an RTSP source.
/// </summary>
public enum RtspJitterBufferMode
{
    None = 0,

    Buffer = 1,

    Slave = 2,

    Synced = 3,
}

internal static class RtspJitterBufferModeExtensions
{
    /// <summary>
    /// A direct cast, so each member's numeric value must equal the matching GStreamer
    /// BufferingMode value.
    /// </summary>
    public static BufferingMode ToPropertyValue(this RtspJitterBufferMode mode) => (BufferingMode)mode;
}
