// Replaces gstreamer-sharp's Gst.Base.BaseSink (the properties the project sets and reads).
namespace Gst.Base;

public class BaseSink : Element
{
    public BaseSink(IntPtr raw) : base(raw) { }

    public Sample? LastSample => Sample.Wrap(GstNative.gst_base_sink_get_last_sample(Handle), true);

    public bool LastSampleEnabled { get => (bool)this["enable-last-sample"]!; set => this["enable-last-sample"] = value; }

    public long MaxLateness { get => (long)this["max-lateness"]!; set => this["max-lateness"] = value; }

    public ulong ProcessingDeadline { get => (ulong)this["processing-deadline"]!; set => this["processing-deadline"] = value; }

    public bool Qos { get => (bool)this["qos"]!; set => this["qos"] = value; }

    public bool Sync { get => (bool)this["sync"]!; set => this["sync"] = value; }

    public long TsOffset { get => (long)this["ts-offset"]!; set => this["ts-offset"] = value; }
}
