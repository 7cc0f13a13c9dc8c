namespace RalteRex.Gstreamer.Helpers;

public static class ClockTimeExtensions
{
    /// <summary>
    /// A GStreamer clock time (nanoseconds) as a TimeSpan; null for GST_CLOCK_TIME_NONE
    /// (ulong.MaxValue), "no timestamp".
    /// </summary>
    public static TimeSpan? ToTimeSpan(this ulong clockTime) =>
        clockTime == ulong.MaxValue ? null : TimeSpan.FromTicks((long)(clockTime / 100));
}
