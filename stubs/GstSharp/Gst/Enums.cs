// Replaces gstreamer-sharp's Gst enums with the real GStreamer values (only the members called).
namespace Gst;

public enum State { VoidPending = 0, Null = 1, Ready = 2, Paused = 3, Playing = 4 }

public enum StateChangeReturn { Failure = 0, Success = 1, Async = 2, NoPreroll = 3 }

/// <summary>
/// Only Time is defined here; gstreamer-sharp's Format also has Undefined, Default, Bytes, Buffers
/// and Percent.
/// </summary>
public enum Format { Time = 3 }

[Flags]
public enum SeekFlags { Flush = 1 << 0, Accurate = 1 << 1, Segment = 1 << 3 }

public enum SeekType { None = 0, Set = 1 }

public enum PadLinkReturn { Ok = 0 }

[Flags]
public enum PadProbeType { Buffer = 1 << 4, BufferList = 1 << 5, EventDownstream = 1 << 6, EventFlush = 1 << 8 }

/// <summary>
/// Pass and Handled are not defined here, unlike gstreamer-sharp's PadProbeReturn.
/// </summary>
public enum PadProbeReturn { Drop = 0, Ok = 1, Remove = 2 }

public enum BusSyncReply { Drop = 0, Pass = 1 }

[Flags]
public enum BufferFlags : uint { DeltaUnit = 1 << 13 }

[Flags]
public enum MapFlags { Read = 1 << 0 }

public enum DebugGraphDetails { All = (1 << 4) - 1 }

public enum ProgressType { Start = 0, Continue = 1, Complete = 2, Canceled = 3, Error = 4 }

// GST_EVENT_MAKE_TYPE(num, flags) = (num << 8) | flags
public enum EventType
{
    FlushStop = (20 << 8) | 1 | 2 | 4,
    Caps = (50 << 8) | 2 | 4 | 8,
    Segment = (70 << 8) | 2 | 4 | 8,
}

[Flags]
public enum MessageType : uint
{
    Eos = 1u << 0,
    Error = 1u << 1,
    Warning = 1u << 2,
    Tag = 1u << 4,
    Buffering = 1u << 5,
    StateChanged = 1u << 6,
    ClockLost = 1u << 10,
    NewClock = 1u << 11,
    StreamStatus = 1u << 13,
    Element = 1u << 15,
    SegmentDone = 1u << 17,
    DurationChanged = 1u << 18,
    Latency = 1u << 19,
    AsyncDone = 1u << 21,
    Qos = 1u << 24,
    Progress = 1u << 25,
    ResetTime = 1u << 27,
    StreamStart = 1u << 28,
    NeedContext = 1u << 29,
    HaveContext = 1u << 30,
    StreamCollection = (1u << 31) + 4,
    StreamsSelected = (1u << 31) + 5,
}
