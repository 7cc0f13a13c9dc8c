// Replaces gstreamer-sharp's Gst.Message (a bus message and its Parse* readers).
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

public class Message : MiniObject
{
    internal Message(IntPtr raw, bool owned) : base(raw, owned) { }

    /// <summary>
    /// The type is read at a fixed 64-bit offset, where gstreamer-sharp reads the field through
    /// layout info computed at run time.
    /// </summary>
    public MessageType Type => (MessageType)(uint)Marshal.ReadInt32(Handle, MessageTypeOffset);

    public ulong Timestamp => (ulong)Marshal.ReadInt64(Handle, MessageTimestamp);

    public Object? Src => (Object?)GLib.Object.GetObject(Marshal.ReadIntPtr(Handle, MessageSrc));

    public int ParseBuffering()
    {
        gst_message_parse_buffering(Handle, out var percent);
        return percent;
    }

    public bool ParseContextType(out string contextType)
    {
        var ok = gst_message_parse_context_type(Handle, out var type);
        contextType = Marshal.PtrToStringUTF8(type) ?? "";
        return ok;
    }

    public void ParseError(out GLib.GException error, out string? debug)
    {
        gst_message_parse_error(Handle, out var gerror, out var debugText);
        error = new GLib.GException(gerror);
        debug = GLib.GLibNative.TakeString(debugText);
    }

    public Structure? ParseErrorDetails()
    {
        gst_message_parse_error_details(Handle, out var details);
        return details == IntPtr.Zero ? null : new Structure(details, false, this);
    }

    public void ParseProgress(out ProgressType type, out string? code, out string? text)
    {
        gst_message_parse_progress(Handle, out type, out var codeText, out var textText);
        code = GLib.GLibNative.TakeString(codeText);
        text = GLib.GLibNative.TakeString(textText);
    }

    public void ParseQos(out bool live, out ulong runningTime, out ulong streamTime, out ulong timestamp, out ulong duration) =>
        gst_message_parse_qos(Handle, out live, out runningTime, out streamTime, out timestamp, out duration);

    public ulong ParseResetTime()
    {
        gst_message_parse_reset_time(Handle, out var runningTime);
        return runningTime;
    }

    public void ParseStateChanged(out State oldState, out State newState, out State pending) =>
        gst_message_parse_state_changed(Handle, out oldState, out newState, out pending);

    public StreamCollection? ParseStreamCollection()
    {
        gst_message_parse_stream_collection(Handle, out var collection);
        return (StreamCollection?)GLib.Object.GetObject(collection, true);
    }

    public StreamCollection? ParseStreamsSelected()
    {
        gst_message_parse_streams_selected(Handle, out var collection);
        return (StreamCollection?)GLib.Object.GetObject(collection, true);
    }

    public TagList? ParseTag()
    {
        gst_message_parse_tag(Handle, out var tags);
        return tags == IntPtr.Zero ? null : new TagList(tags, true);
    }
}
