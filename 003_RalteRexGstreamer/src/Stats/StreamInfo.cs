using System.Drawing;

namespace RalteRex.Gstreamer.Stats;

/// <summary>Declared facts of a stream, filled in as the pipeline builds and the stream reports itself; null (or
/// an empty size) while unknown.</summary>
public record StreamInfo
{
    /// <summary>Video codec, e.g. "H264".</summary>
    public string? Codec { get; init; }

    /// <summary>Factory name of the video decoder, e.g. "avdec_h264".</summary>
    public string? Decoder { get; init; }

    /// <summary>How the stream arrives, e.g. "TCP" for RTSP.</summary>
    public string? Transport { get; init; }

    /// <summary>Audio encoding the stream carries, e.g. "MPEG4-GENERIC".</summary>
    public string? AudioTrack { get; init; }

    /// <summary>The frame rate taken as the stream's own: the caps' rate, or the calibrated one.</summary>
    public double? NominalFps { get; init; }

    /// <summary>The caps' rate once calibration replaced it in <see cref="NominalFps"/>.</summary>
    public double? DeclaredFps { get; init; }

    public Size Resolution { get; init; }
}
