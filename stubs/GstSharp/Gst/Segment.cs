// Replaces gstreamer-sharp's Gst.Segment: a copy of a GstSegment (same layout) with its time
// conversions.
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

[StructLayout(LayoutKind.Sequential)]
public struct Segment
{
    /// <summary>
    /// This stub types the field as a plain int, where gstreamer-sharp's Segment uses SegmentFlags.
    /// </summary>
    public int Flags;
    public double Rate;
    public double AppliedRate;
    public Format Format;
    public ulong Base;
    public ulong Offset;
    public ulong Start;
    public ulong Stop;
    public ulong Time;
    public ulong Position;
    public ulong Duration;
    private IntPtr _reserved0, _reserved1, _reserved2, _reserved3;

    public ulong ToRunningTime(Format format, ulong position) => gst_segment_to_running_time(ref this, format, position);

    public ulong ToStreamTime(Format format, ulong position) => gst_segment_to_stream_time(ref this, format, position);
}
