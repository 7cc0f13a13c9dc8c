// Replaces gstreamer-sharp's Gst.Pad, GhostPad, PadTemplate, PadProbeInfo and PadProbeCallback.
// Probe callbacks run on streaming threads; an exception goes to GLib.ExceptionManager.
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

public delegate PadProbeReturn PadProbeCallback(Pad pad, PadProbeInfo info);

public class Pad : Object
{
    private static readonly PadProbeNative s_probe = OnProbe;

    public Pad(IntPtr raw) : base(raw) { }

    // The current caps (the pad's "caps" property).
    public Caps? Caps => CurrentCaps;

    public Caps? CurrentCaps => Gst.Caps.Wrap(gst_pad_get_current_caps(Handle), true);

    public ulong AddProbe(PadProbeType mask, PadProbeCallback callback)
    {
        var data = GCHandle.ToIntPtr(GCHandle.Alloc(callback));
        return gst_pad_add_probe(Handle, mask, s_probe, data, GLib.DestroyHelper.NotifyHandler);
    }

    public void RemoveProbe(ulong id) => gst_pad_remove_probe(Handle, id);

    public PadLinkReturn Link(Pad sink) => gst_pad_link(Handle, sink.Handle);

    public Caps? PeerQueryCaps() => Gst.Caps.Wrap(gst_pad_peer_query_caps(Handle, IntPtr.Zero), true);

    // The native call takes the event's reference; the wrapper keeps one of its own.
    public bool PushEvent(Event ev) => gst_pad_push_event(Handle, gst_mini_object_ref(ev.Handle));

    private static PadProbeReturn OnProbe(IntPtr pad, IntPtr info, IntPtr data)
    {
        try
        {
            var callback = (PadProbeCallback)GCHandle.FromIntPtr(data).Target!;
            return callback((Pad)GetObject(pad)!, new PadProbeInfo(info));
        }
        catch (Exception e)
        {
            GLib.ExceptionManager.RaiseUnhandledException(e, false);
            return PadProbeReturn.Ok;
        }
    }
}

public class GhostPad : Pad
{
    public GhostPad(IntPtr raw) : base(raw) { }

    public GhostPad(string name, Pad target) : this(gst_ghost_pad_new(name, target.Handle)) { }
}

public class PadTemplate : Object
{
    public PadTemplate(IntPtr raw) : base(raw) { }
}

// Valid only while the probe callback runs; the data it hands out holds references of its own.
public class PadProbeInfo
{
    private readonly IntPtr _raw;

    public PadProbeType Type;

    internal PadProbeInfo(IntPtr raw)
    {
        _raw = raw;
        Type = (PadProbeType)Marshal.ReadInt32(raw);
    }

    public Buffer? Buffer => Buffer.Wrap(gst_pad_probe_info_get_buffer(_raw));

    public BufferList? BufferList => BufferList.Wrap(gst_pad_probe_info_get_buffer_list(_raw));

    public Event? Event => Event.Wrap(gst_pad_probe_info_get_event(_raw));
}
