namespace RalteRex.Remote.WebRtc;

/// <summary>
/// The vocabulary both ends use to describe how a stream was produced. It is the
/// contract's <c>quality</c> string, typed once here so the host returns one and the phone
/// sends one.
/// </summary>
public enum StreamQuality { Auto, High, Medium, Low, Original }

/// <summary>
/// How a stream reaches the phone: passed through in the source codec, or re-encoded
/// to H.264.
/// </summary>
public enum TrackMode
{
    /// <summary>Source is already H.264: repackage the access unit, don't touch it.</summary>
    H264,
    /// <summary>Source is H.265 and the device can decode it.</summary>
    H265,
    /// <summary>Source is H.265 but the device cannot decode it: re-encode to H.264.</summary>
    H265ToH264,
    /// <summary>H.264 source but the client asked for full detail/framerate: decode and
    /// re-encode to H.264.</summary>
    H264ToH264,
}
