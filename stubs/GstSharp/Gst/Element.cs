// Replaces gstreamer-sharp's Gst.Element (and PadAddedArgs / PadAddedHandler).
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

public delegate void PadAddedHandler(object o, PadAddedArgs args);

public class PadAddedArgs : GLib.SignalArgs
{
    public Pad NewPad => (Pad)Args[0]!;
}

public class Element : Object
{
    public Element(IntPtr raw) : base(raw) { }

    /// <summary>
    /// Only pad-added is wrapped; gstreamer-sharp's Element also has PadRemoved and NoMorePads
    /// events.
    /// </summary>
    public event PadAddedHandler PadAdded
    {
        add => AddSignal("pad-added", value, (d, a) => { ((PadAddedHandler)d)(this, new PadAddedArgs { Args = a }); return null; });
        remove => RemoveSignal("pad-added", value);
    }

    public Bus Bus => (Bus)GetObject(gst_element_get_bus(Handle), true)!;

    public ElementFactory? Factory => (ElementFactory?)GetObject(gst_element_get_factory(Handle));

    public bool AddPad(Pad pad) => gst_element_add_pad(Handle, pad.Handle);

    public PadTemplate? GetPadTemplate(string name) => (PadTemplate?)GetObject(gst_element_get_pad_template(Handle, name));

    public Pad? GetRequestPad(string name) => (Pad?)GetObject(gst_element_request_pad_simple(Handle, name), true);

    public Pad? RequestPad(PadTemplate templ) =>
        (Pad?)GetObject(gst_element_request_pad(Handle, templ.Handle, IntPtr.Zero, IntPtr.Zero), true);

    public void ReleaseRequestPad(Pad pad) => gst_element_release_request_pad(Handle, pad.Handle);

    public Pad? GetStaticPad(string name) => (Pad?)GetObject(gst_element_get_static_pad(Handle, name), true);

    public StateChangeReturn GetState(out State state, out State pending, ulong timeout) =>
        gst_element_get_state(Handle, out state, out pending, timeout);

    public StateChangeReturn SetState(State state) => gst_element_set_state(Handle, state);

    public static string StateGetName(State state) => Marshal.PtrToStringUTF8(gst_element_state_get_name(state)) ?? "";

    // The state the element is going to (GST_STATE_TARGET).
    public State TargetState => (State)Marshal.ReadInt32(Handle, ElementTargetState);

    public bool Link(Element dest) => gst_element_link(Handle, dest.Handle);

    public void Unlink(Element dest) => gst_element_unlink(Handle, dest.Handle);

    public bool QueryDuration(Format format, out long duration) => gst_element_query_duration(Handle, format, out duration);

    public bool QueryPosition(Format format, out long position) => gst_element_query_position(Handle, format, out position);

    public bool Seek(double rate, Format format, SeekFlags flags, SeekType startType, long start, SeekType stopType, long stop) =>
        gst_element_seek(Handle, rate, format, flags, startType, start, stopType, stop);

    // The native call takes the event's reference; the wrapper keeps one of its own.
    public bool SendEvent(Event ev) => gst_element_send_event(Handle, gst_mini_object_ref(ev.Handle));

    public bool SetClock(Clock clock) => gst_element_set_clock(Handle, clock.Handle);
}
