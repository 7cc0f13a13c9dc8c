using System.Drawing;
using System.Numerics;
using Clipper2Lib;

namespace RalteRex.Common.Models.ObjectDetection;

/// <summary>
/// One detected object. Rect is normalised to the frame (0..1); the tracker fills TrackId,
/// Velocity, MotionRate and MotionState, the detection layer IsActive and Intersections.
/// </summary>
public class Prediction
{
    public RectangleF Rect { get; set; }
    public string Label { get; set; } = string.Empty;
    public double Confidence { get; set; }

    /// <summary>-1 while the object is not tracked.</summary>
    public int TrackId { get; set; } = -1;

    public Vector2 Velocity { get; set; }
    public float MotionRate { get; set; }
    public ObjectMotionState MotionState { get; set; }

    /// <summary>Whether the object lies (enough) inside the selected zone.</summary>
    public bool IsActive { get; set; }

    /// <summary>The parts of the box that intersect the selected zone.</summary>
    public PathsD? Intersections { get; set; }
}
