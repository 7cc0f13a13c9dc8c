using System.Drawing;

namespace RalteRex.Common.Models.ObjectDetection;

/// <summary>
/// The predictions of one inference pass with the frame they came from.
/// </summary>
public class DetectionResult
{
    public DateTime? FrameTimestamp { get; set; }
    public Size FrameSize { get; set; }
    public ulong? FramePts { get; set; }
    public Prediction[] Predictions { get; set; } = [];
}
