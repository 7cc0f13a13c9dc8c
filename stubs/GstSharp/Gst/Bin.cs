// Replaces gstreamer-sharp's Gst.Bin, Gst.Pipeline and DeepElementAddedArgs / DeepElementAddedHandler.
using static Gst.GstNative;

namespace Gst;

public delegate void DeepElementAddedHandler(object o, DeepElementAddedArgs args);

public class DeepElementAddedArgs : GLib.SignalArgs
{
    public Bin? SubBin => (Bin?)Args[0];

    public Element Element => (Element)Args[1]!;
}

public class Bin : Element
{
    public Bin(IntPtr raw) : base(raw) { }

    public Bin(string name) : this(gst_bin_new(name)) { }

    /// <summary>
    /// Only deep-element-added is wrapped; gstreamer-sharp's Bin also has ElementAdded,
    /// ElementRemoved and DeepElementRemoved events.
    /// </summary>
    public event DeepElementAddedHandler DeepElementAdded
    {
        add => AddSignal("deep-element-added", value, (d, a) => { ((DeepElementAddedHandler)d)(this, new DeepElementAddedArgs { Args = a }); return null; });
        remove => RemoveSignal("deep-element-added", value);
    }

    public bool Add(params Element[] elements)
    {
        var added = true;
        foreach (var element in elements)
            added &= gst_bin_add(Handle, element.Handle);
        return added;
    }

    public bool Remove(Element element) => gst_bin_remove(Handle, element.Handle);

    // The reference gst_bin_get_by_name returns is left to the caller; the wrapper holds its own.
    public Element? GetChildByName(string name) => (Element?)GetObject(gst_bin_get_by_name(Handle, name));

    public bool RecalculateLatency() => gst_bin_recalculate_latency(Handle);
}

public class Pipeline : Bin
{
    public Pipeline(IntPtr raw) : base(raw) { }

    public Pipeline(string name) : this(gst_pipeline_new(name)) { }

    // The pipeline's current stream time (its position), GST_CLOCK_TIME_NONE when unknown.
    public ulong StreamTime => QueryPosition(Format.Time, out var position) && position >= 0 ? (ulong)position : ulong.MaxValue;
}
