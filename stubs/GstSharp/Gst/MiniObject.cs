// Replaces gstreamer-sharp's Gst.MiniObject family: Buffer, BufferList, Caps, Event, Sample,
// TagList (Message is in Message.cs). Each wrapper holds one reference of its own.
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

public abstract class MiniObject : GLib.Opaque
{
    // owned: the caller hands over its reference; otherwise one is taken.
    protected MiniObject(IntPtr raw, bool owned) : base(raw, true, !owned) { }

    protected override void Ref(IntPtr raw) => gst_mini_object_ref(raw);

    protected override void Unref(IntPtr raw) => gst_mini_object_unref(raw);
}

public class Buffer : MiniObject
{
    internal Buffer(IntPtr raw, bool owned) : base(raw, owned) { }

    internal static Buffer? Wrap(IntPtr raw, bool owned = false) => raw == IntPtr.Zero ? null : new Buffer(raw, owned);

    /// <summary>
    /// The timestamp is read at a fixed 64-bit offset, while gstreamer-sharp computes the field's
    /// offset at run time for the platform.
    /// </summary>
    public ulong Pts => (ulong)Marshal.ReadInt64(Handle, BufferPts);

    public ulong Duration => (ulong)Marshal.ReadInt64(Handle, BufferDuration);

    public BufferFlags Flags => (BufferFlags)(uint)Marshal.ReadInt32(Handle, MiniObjectFlags);

    public ulong Size => gst_buffer_get_size(Handle);

    public bool Map(out MapInfo info, MapFlags flags) => gst_buffer_map(Handle, out info, flags);

    public void Unmap(MapInfo info) => gst_buffer_unmap(Handle, ref info);
}

public class BufferList : MiniObject
{
    internal BufferList(IntPtr raw, bool owned) : base(raw, owned) { }

    internal static BufferList? Wrap(IntPtr raw) => raw == IntPtr.Zero ? null : new BufferList(raw, false);

    public uint Length() => gst_buffer_list_length(Handle);

    public Buffer Get(uint idx) => new(gst_buffer_list_get(Handle, idx), false);
}

public class Caps : MiniObject
{
    public Caps(IntPtr raw) : base(raw, true) { }

    internal Caps(IntPtr raw, bool owned) : base(raw, owned) { }

    internal static Caps? Wrap(IntPtr raw, bool owned = false) => raw == IntPtr.Zero ? null : new Caps(raw, owned);

    public static Caps FromString(string caps) =>
        Wrap(gst_caps_from_string(caps), true) ?? throw new ArgumentException($"Invalid caps '{caps}'");

    public bool IsAny => gst_caps_is_any(Handle);

    public bool IsEmpty => gst_caps_is_empty(Handle);

    public uint Size => gst_caps_get_size(Handle);

    // The structure belongs to the caps and keeps this wrapper alive while it is used.
    public Structure this[uint index] => new(gst_caps_get_structure(Handle, index), false, this);

    public override string ToString() => GLib.GLibNative.TakeString(gst_caps_to_string(Handle)) ?? "";
}

public class Event : MiniObject
{
    internal Event(IntPtr raw, bool owned) : base(raw, owned) { }

    internal static Event? Wrap(IntPtr raw, bool owned = false) => raw == IntPtr.Zero ? null : new Event(raw, owned);

    public EventType Type => (EventType)Marshal.ReadInt32(Handle, EventTypeOffset);

    public static Event NewEos() => new(gst_event_new_eos(), true);

    public static Event? NewSegment(Segment segment) => Wrap(gst_event_new_segment(ref segment), true);

    public Segment ParseSegment()
    {
        gst_event_parse_segment(Handle, out var segment);
        return Marshal.PtrToStructure<Segment>(segment);
    }
}

public class Sample : MiniObject
{
    internal Sample(IntPtr raw, bool owned) : base(raw, owned) { }

    internal static Sample? Wrap(IntPtr raw, bool owned) => raw == IntPtr.Zero ? null : new Sample(raw, owned);

    public Buffer? Buffer => Buffer.Wrap(gst_sample_get_buffer(Handle));

    public Caps? Caps => Gst.Caps.Wrap(gst_sample_get_caps(Handle));

    public Segment Segment => Marshal.PtrToStructure<Segment>(gst_sample_get_segment(Handle));
}

public class TagList : MiniObject
{
    internal TagList(IntPtr raw, bool owned) : base(raw, owned) { }
}
