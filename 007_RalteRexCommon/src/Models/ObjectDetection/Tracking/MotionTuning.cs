namespace RalteRex.Common.Models.ObjectDetection.Tracking;

/// <summary>
/// Settings of the per-track motion estimate.
/// </summary>
internal static class MotionTuning
{
    /// <summary>How far back the box history reaches when the motion rate is measured.</summary>
    public static TimeSpan MotionWindow { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Measure translation as the smallest of the edge and centre moves, so a box that only grows
    /// or shrinks on one side does not count as moving.
    /// </summary>
    public static bool AnchorInvariantTranslation { get; set; } = true;
}
