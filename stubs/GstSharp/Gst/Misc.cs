// Replaces gstreamer-sharp's Gst.Application, Gst.Clock, Gst.SystemClock, Gst.StreamCollection,
// Gst.Debug and Gst.Global.
using static Gst.GstNative;

namespace Gst;

public static class Application
{
    /// <summary>
    /// No command-line arguments are passed, so GStreamer parses no options; gstreamer-sharp also
    /// has an Init overload that takes the program's arguments.
    /// </summary>
    public static void Init() => gst_init(IntPtr.Zero, IntPtr.Zero);

    public static void Version(out uint major, out uint minor, out uint micro, out uint nano) =>
        gst_version(out major, out minor, out micro, out nano);
}

public class Clock : Object
{
    public Clock(IntPtr raw) : base(raw) { }
}

public class SystemClock : Clock
{
    public SystemClock(IntPtr raw) : base(raw) { }

    public static Clock Obtain() => (Clock)GetObject(gst_system_clock_obtain(), true)!;
}

public class StreamCollection : Object
{
    public StreamCollection(IntPtr raw) : base(raw) { }
}

public static class Debug
{
    public static string BinToDotData(Bin bin, DebugGraphDetails details) =>
        GLib.GLibNative.TakeString(gst_debug_bin_to_dot_data(bin.Handle, details)) ?? "";
}

public static class Global
{
    public static Caps CapsFromString(string caps) => Caps.FromString(caps);
}
