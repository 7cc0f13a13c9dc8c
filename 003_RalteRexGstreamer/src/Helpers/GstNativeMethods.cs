/*
 * Declares P/Invoke entry points into GLib, GObject, GStreamer core and gst-d3d11, together with
 * small wrappers that pair a native call with the release its ownership rules require.
 * PadRunningTime takes a sticky segment event, converts a PTS to running time with it and drops
 * the event reference on every path. TakeGErrorMessage and TakeUtf8String copy native text into
 * managed strings and free the native memory in a finally block. The delegate types describe
 * native callback signatures for signals, pad probes and debug log functions; a delegate instance
 * handed to native code has to stay referenced by the caller for as long as it is registered,
 * because marshaling it to a function pointer does not keep it alive.
 */
using System.Runtime.InteropServices;

namespace RalteRex.Gstreamer.Helpers;

// DllImports grouped by native GStreamer library.
public static class GstNativeMethods
{
    /// <summary>
    /// Context type string under which a Direct3D 11 device handle is shared with elements through
    /// a GstContext.
    /// </summary>
    public const string GstD3D11DeviceHandleContextType = "gst.d3d11.device.handle";

    // Offset of the message pointer in a GError { GQuark domain; gint code; gchar *message }.
    private const int GErrorMessageOffset = 8;

    // GObject.
    [DllImport("gobject-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong g_signal_connect_data(nint instance,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string detailed_signal,
        FormatLocationDelegate c_handler, nint data, nint destroy_data, int connect_flags);

    /// <summary>
    /// Takes the id returned by g_signal_connect_data; once disconnected, native code no longer
    /// calls the handler delegate.
    /// </summary>
    [DllImport("gobject-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void g_signal_handler_disconnect(nint instance, ulong handler_id);

    /// <summary>
    /// Balances a reference the caller owns, for example the clock returned by
    /// gst_element_get_clock.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_object_unref(nint obj);

    /// <summary>
    /// Returns new caps owned by the caller, which is needed before gst_caps_normalize because that
    /// call consumes its argument.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_caps_copy(nint caps);

    // Takes ownership of the passed caps.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_caps_normalize(nint caps);

    /// <summary>
    /// Returns 0 when no factory with that name is registered.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_element_factory_make(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string factoryName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Returns 0 when the device cannot produce an element.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_device_create_element(nint device,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    // Clock time: the clock's current time, the element's base time, and the element's clock.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_element_get_clock(nint element);

    /// <summary>
    /// Subtracting the element's base time from this clock time gives the current running time,
    /// both in nanoseconds.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong gst_clock_get_time(nint clock);

    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong gst_element_get_base_time(nint element);

    // Returns a newly allocated string; caller must g_free it.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_object_get_name(nint obj);

    /// <summary>
    /// Frees strings and memory allocated by GLib, such as the result of gst_object_get_name or
    /// g_strdup.
    /// </summary>
    [DllImport("glib-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void g_free(nint mem);

    /// <summary>
    /// Releases a GError together with its message string.
    /// </summary>
    [DllImport("glib-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void g_error_free(nint error);

    /// <summary>
    /// Both outputs belong to the caller: the GError is released through TakeGErrorMessage and the
    /// debug string through TakeUtf8String.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_message_parse_warning(nint message, out nint gerror, out nint debug);

    /// <summary>
    /// Variadic in C; this binding reads exactly one pointer-sized property value, and the trailing
    /// 0 ends the name/value list.
    /// </summary>
    [DllImport("gobject-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void g_object_get(nint obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string propertyName,
        out nint value, nint terminator);

    public const int GstMessageSrcOffset = 80;

    /// <summary>
    /// Returns 0 for a null element instead of calling into GObject. For a boxed property GObject
    /// hands back a copy that the caller must release, for example with gst_structure_free for a
    /// structure.
    /// </summary>
    public static nint GetStructureProperty(nint element, string propertyName)
    {
        if (element == 0)
            return 0;
        g_object_get(element, propertyName, out var value, 0);
        return value;
    }

    public static ulong ReadStructureUint64(nint structure, string fieldName)
    {
        // A missing field, or one that is not a uint64, also yields 0, so it cannot be told apart
        // from a stored value of 0.
        return gst_structure_get_uint64(structure, fieldName, out var value) ? value : 0UL;
    }

    // Converts a pad's buffer timestamp to running time through the pad's sticky segment event.
    public static ulong? PadRunningTime(nint pad, ulong pts)
    {
        // ulong.MaxValue is GST_CLOCK_TIME_NONE; a buffer without a timestamp has no running time.
        if (pts == ulong.MaxValue)
            return null;

        // Index 0 picks the first segment event stored on the pad; the call yields 0 before any
        // segment has reached it.
        var segmentEvent = gst_pad_get_sticky_event(pad, (int)Gst.EventType.Segment, 0);
        if (segmentEvent == 0)
            return null;

        try
        {
            // The segment pointer belongs to the event, so it is only valid while the reference
            // taken above is held; that is why the conversion runs before the finally block.
            gst_event_parse_segment(segmentEvent, out var segment);
            if (segment == 0)
                return null;

            // GStreamer returns GST_CLOCK_TIME_NONE when the PTS falls outside the segment, and
            // this is mapped to null on the next line.
            var runningTime = gst_segment_to_running_time(segment, (int)Gst.Format.Time, pts);
            return runningTime == ulong.MaxValue ? null : runningTime;
        }
        finally
        {
            // Runs on every path, including the early return for a zero segment, so the reference
            // from gst_pad_get_sticky_event is always dropped.
            gst_mini_object_unref(segmentEvent);
        }
    }

    // Copies out a GError's message and frees the GError.
    public static string? TakeGErrorMessage(nint error)
    {
        // A null GError yields null and frees nothing.
        if (error == 0)
            return null;
        try
        {
            // The 4-byte quark and 4-byte code come before the message pointer, which puts it at
            // offset 8. The string is copied into managed memory before the GError is freed.
            return Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error, GErrorMessageOffset));
        }
        finally
        {
            // Frees the GError even if marshaling throws; the returned managed string stays valid
            // afterwards.
            g_error_free(error);
        }
    }

    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool gst_structure_get_uint64(nint structure,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string fieldName, out ulong value);

    /// <summary>
    /// Only for structures the caller owns; structures obtained from gst_caps_get_structure belong
    /// to their caps and must not be freed here.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_structure_free(nint structure);

    /// <summary>
    /// Handler signature passed to g_signal_connect_data: the emitting instance and the user data
    /// come in, and a native pointer goes back to the signal.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate nint FormatLocationDelegate(nint splitmuxsrc, nint userData);

    // GstLogFunction with the message passed as a raw pointer.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void GstLogFunctionNative(nint category, int level, nint file, nint function,
        int line, nint obj, nint message, nint userData);

    /// <summary>
    /// With notify set to 0 nothing is called when the function is removed, so the caller keeps the
    /// delegate alive until one of the removal calls below has run.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_debug_add_log_function(GstLogFunctionNative func, nint userData, nint notify);

    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint gst_debug_remove_log_function_by_data(nint data);

    /// <summary>
    /// Takes the native function pointer of the registered delegate, not the delegate itself; the
    /// return value is the number of functions removed.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint gst_debug_remove_log_function(nint func);

    // Caller frees with g_free.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_debug_log_get_line(nint category, int level, nint file, nint function,
        int line, nint obj, nint message);

    /// <summary>
    /// Memory from g_malloc is released with g_free, not with a .NET allocator.
    /// </summary>
    [DllImport("glib-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint g_malloc(nuint n_bytes);

    /// <summary>
    /// Produces a GLib-allocated UTF-8 copy that native code can take over and later release with
    /// g_free.
    /// </summary>
    [DllImport("glib-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint g_strdup([MarshalAs(UnmanagedType.LPUTF8Str)] string str);

    // gst-d3d11.
    [DllImport("gstd3d11-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_d3d11_device_lock(nint device);

    /// <summary>
    /// Pairs with gst_d3d11_device_lock; every lock needs a matching unlock, or other users of the
    /// device block.
    /// </summary>
    [DllImport("gstd3d11-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_d3d11_device_unlock(nint device);

    [DllImport("gstd3d11-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_d3d11_device_get_device_handle(nint device);

    [DllImport("gstd3d11-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_d3d11_device_new_wrapped(nint device);

    [DllImport("gstd3d11-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_d3d11_context_new(nint device);

    /// <summary>
    /// Does not take ownership of the context, so the caller still releases its own reference with
    /// gst_context_unref.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_element_set_context(nint element, nint context);

    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_context_unref(nint context);

    // Returns a new reference the caller must release with gst_mini_object_unref.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_pad_get_sticky_event(nint pad, int eventType, uint idx);

    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_event_parse_segment(nint gstEvent, out nint segment);

    /// <summary>
    /// Position and result are in the given format (Time means nanoseconds); GST_CLOCK_TIME_NONE
    /// comes back when the position lies outside the segment.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong gst_segment_to_running_time(nint segment, int format, ulong position);

    /// <summary>
    /// Releases events, buffers and caps; each reference returned by a get or ref call needs
    /// exactly one matching unref.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_mini_object_unref(nint miniObject);

    // Pad probes and the pieces of pads, buffers and events the encoded video tap reads.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate Gst.PadProbeReturn PadProbeDelegate(nint pad, nint info, nint userData);

    /// <summary>
    /// Called by GStreamer when a probe is removed, so the user data can be released; the delegate
    /// must stay alive until that call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DestroyNotifyDelegate(nint data);

    /// <summary>
    /// Returns the same pointer with one more reference, which the caller balances with
    /// gst_object_unref.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_object_ref(nint obj);

    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_mini_object_ref(nint miniObject);

    /// <summary>
    /// The returned id is what gst_pad_remove_probe takes; the callback and destroy delegates must
    /// stay referenced while the probe is installed.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong gst_pad_add_probe(nint pad, Gst.PadProbeType mask, PadProbeDelegate callback,
        nint userData, DestroyNotifyDelegate destroyData);

    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_pad_remove_probe(nint pad, ulong id);

    /// <summary>
    /// The buffer is borrowed from the probe info and is valid only during the probe callback
    /// unless it is ref'd.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_pad_probe_info_get_buffer(nint info);

    /// <summary>
    /// The event is borrowed from the probe info in the same way as the buffer.
    /// </summary>
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_pad_probe_info_get_event(nint info);

    // Returns a new reference, or 0 before caps are negotiated.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_pad_get_current_caps(nint pad);

    // The caps belong to the event.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_event_parse_caps(nint gstEvent, out nint caps);

    // The structure belongs to the caps.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_caps_get_structure(nint caps, uint index);

    // Sets one string field; the trailing 0 ends the variadic field list.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_structure_set(nint structure, [MarshalAs(UnmanagedType.LPUTF8Str)] string field,
        nint type, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, nint terminator);

    // The memory belongs to the buffer.
    [DllImport("gstreamer-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_buffer_peek_memory(nint buffer, uint idx);

    // Copies out a native UTF-8 string and frees it with g_free.
    public static string? TakeUtf8String(nint str)
    {
        // A null pointer yields null and frees nothing.
        if (str == 0)
            return null;
        try
        {
            // Copies the text into a managed string before the native memory is released.
            return Marshal.PtrToStringUTF8(str);
        }
        finally
        {
            // Frees even if marshaling throws, so the caller must not use the pointer after this
            // call.
            g_free(str);
        }
    }
}
