// Replaces gstreamer-sharp's Gst interop: the libgstreamer-1.0 / libgstapp-1.0 / libgstbase-1.0
// entry points the binding uses, and the public struct offsets it reads.
using System.Runtime.InteropServices;

namespace Gst;

internal static class GstNative
{
    internal const string GstLib = "gstreamer-1.0-0.dll";
    internal const string GstAppLib = "gstapp-1.0-0.dll";
    internal const string GstBaseLib = "gstbase-1.0-0.dll";

    // Public struct offsets (64-bit): GstMiniObject is 64 bytes; flags at 16.
    internal const int MiniObjectFlags = 16;
    /// <summary>
    /// These offsets are fixed for a 64-bit build, while gstreamer-sharp looks each field's offset
    /// up at run time in layout tables built for the running platform.
    /// </summary>
    internal const int EventTypeOffset = 64;
    internal const int MessageTypeOffset = 64, MessageTimestamp = 72, MessageSrc = 80;
    internal const int BufferPts = 72, BufferDuration = 88;
    // GstElement: GstObject (88 bytes), state_lock, state_cond, state_cookie, then target_state.
    internal const int ElementTargetState = 124;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate PadProbeReturn PadProbeNative(IntPtr pad, IntPtr info, IntPtr data);

    [DllImport(GstLib)] internal static extern void gst_init(IntPtr argc, IntPtr argv);
    [DllImport(GstLib)] internal static extern void gst_version(out uint major, out uint minor, out uint micro, out uint nano);
    [DllImport(GstLib)] internal static extern IntPtr gst_object_get_name(IntPtr obj);
    [DllImport(GstLib)] internal static extern IntPtr gst_object_get_parent(IntPtr obj);

    [DllImport(GstLib)] internal static extern IntPtr gst_mini_object_ref(IntPtr obj);
    [DllImport(GstLib)] internal static extern void gst_mini_object_unref(IntPtr obj);

    [DllImport(GstLib)] internal static extern IntPtr gst_element_factory_make(string factory, string? name);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_factory_find(string name);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_factory_get_metadata(IntPtr factory, string key);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_get_factory(IntPtr element);
    [DllImport(GstLib)] internal static extern bool gst_element_add_pad(IntPtr element, IntPtr pad);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_get_pad_template(IntPtr element, string name);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_request_pad_simple(IntPtr element, string name);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_request_pad(IntPtr element, IntPtr templ, IntPtr name, IntPtr caps);
    [DllImport(GstLib)] internal static extern void gst_element_release_request_pad(IntPtr element, IntPtr pad);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_get_static_pad(IntPtr element, string name);
    [DllImport(GstLib)] internal static extern StateChangeReturn gst_element_get_state(IntPtr element, out State state, out State pending, ulong timeout);
    [DllImport(GstLib)] internal static extern StateChangeReturn gst_element_set_state(IntPtr element, State state);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_state_get_name(State state);
    [DllImport(GstLib)] internal static extern bool gst_element_link(IntPtr src, IntPtr dest);
    [DllImport(GstLib)] internal static extern void gst_element_unlink(IntPtr src, IntPtr dest);
    [DllImport(GstLib)] internal static extern bool gst_element_query_duration(IntPtr element, Format format, out long duration);
    [DllImport(GstLib)] internal static extern bool gst_element_query_position(IntPtr element, Format format, out long position);
    [DllImport(GstLib)]
    internal static extern bool gst_element_seek(IntPtr element, double rate, Format format, SeekFlags flags,
        SeekType startType, long start, SeekType stopType, long stop);
    [DllImport(GstLib)] internal static extern bool gst_element_send_event(IntPtr element, IntPtr ev);
    [DllImport(GstLib)] internal static extern bool gst_element_set_clock(IntPtr element, IntPtr clock);
    [DllImport(GstLib)] internal static extern IntPtr gst_element_get_bus(IntPtr element);

    [DllImport(GstLib)] internal static extern IntPtr gst_bin_new(string? name);
    [DllImport(GstLib)] internal static extern bool gst_bin_add(IntPtr bin, IntPtr element);
    [DllImport(GstLib)] internal static extern bool gst_bin_remove(IntPtr bin, IntPtr element);
    [DllImport(GstLib)] internal static extern IntPtr gst_bin_get_by_name(IntPtr bin, string name);
    [DllImport(GstLib)] internal static extern bool gst_bin_recalculate_latency(IntPtr bin);
    [DllImport(GstLib)] internal static extern IntPtr gst_pipeline_new(string? name);
    [DllImport(GstLib)] internal static extern IntPtr gst_system_clock_obtain();
    [DllImport(GstLib)] internal static extern IntPtr gst_debug_bin_to_dot_data(IntPtr bin, DebugGraphDetails details);

    [DllImport(GstLib)] internal static extern void gst_bus_add_signal_watch(IntPtr bus);
    [DllImport(GstLib)] internal static extern void gst_bus_remove_signal_watch(IntPtr bus);
    [DllImport(GstLib)] internal static extern void gst_bus_enable_sync_message_emission(IntPtr bus);
    [DllImport(GstLib)] internal static extern void gst_bus_disable_sync_message_emission(IntPtr bus);

    [DllImport(GstLib)] internal static extern IntPtr gst_ghost_pad_new(string? name, IntPtr target);
    [DllImport(GstLib)]
    internal static extern ulong gst_pad_add_probe(IntPtr pad, PadProbeType mask, PadProbeNative callback, IntPtr data, GLib.DestroyNotify destroy);
    [DllImport(GstLib)] internal static extern void gst_pad_remove_probe(IntPtr pad, ulong id);
    [DllImport(GstLib)] internal static extern PadLinkReturn gst_pad_link(IntPtr src, IntPtr sink);
    [DllImport(GstLib)] internal static extern IntPtr gst_pad_peer_query_caps(IntPtr pad, IntPtr filter);
    [DllImport(GstLib)] internal static extern bool gst_pad_push_event(IntPtr pad, IntPtr ev);
    [DllImport(GstLib)] internal static extern IntPtr gst_pad_get_current_caps(IntPtr pad);
    [DllImport(GstLib)] internal static extern IntPtr gst_pad_probe_info_get_buffer(IntPtr info);
    [DllImport(GstLib)] internal static extern IntPtr gst_pad_probe_info_get_buffer_list(IntPtr info);
    [DllImport(GstLib)] internal static extern IntPtr gst_pad_probe_info_get_event(IntPtr info);

    [DllImport(GstLib)] internal static extern bool gst_buffer_map(IntPtr buffer, out MapInfo info, MapFlags flags);
    [DllImport(GstLib)] internal static extern void gst_buffer_unmap(IntPtr buffer, ref MapInfo info);
    [DllImport(GstLib)] internal static extern nuint gst_buffer_get_size(IntPtr buffer);
    [DllImport(GstLib)] internal static extern uint gst_buffer_list_length(IntPtr list);
    [DllImport(GstLib)] internal static extern IntPtr gst_buffer_list_get(IntPtr list, uint idx);

    [DllImport(GstLib)] internal static extern IntPtr gst_caps_from_string(string caps);
    [DllImport(GstLib)] internal static extern bool gst_caps_is_any(IntPtr caps);
    [DllImport(GstLib)] internal static extern bool gst_caps_is_empty(IntPtr caps);
    [DllImport(GstLib)] internal static extern uint gst_caps_get_size(IntPtr caps);
    [DllImport(GstLib)] internal static extern IntPtr gst_caps_get_structure(IntPtr caps, uint index);
    [DllImport(GstLib)] internal static extern IntPtr gst_caps_to_string(IntPtr caps);

    [DllImport(GstLib)] internal static extern IntPtr gst_structure_copy(IntPtr structure);
    [DllImport(GstLib)] internal static extern void gst_structure_free(IntPtr structure);
    [DllImport(GstLib)] internal static extern IntPtr gst_structure_get_name(IntPtr structure);
    [DllImport(GstLib)] internal static extern bool gst_structure_has_field(IntPtr structure, string field);
    [DllImport(GstLib)] internal static extern IntPtr gst_structure_get_string(IntPtr structure, string field);
    [DllImport(GstLib)] internal static extern bool gst_structure_get_int(IntPtr structure, string field, out int value);
    [DllImport(GstLib)] internal static extern bool gst_structure_get_uint(IntPtr structure, string field, out uint value);
    [DllImport(GstLib)] internal static extern bool gst_structure_get_fraction(IntPtr structure, string field, out int numerator, out int denominator);
    [DllImport(GstLib)] internal static extern IntPtr gst_structure_to_string(IntPtr structure);

    [DllImport(GstLib)] internal static extern IntPtr gst_event_new_eos();
    [DllImport(GstLib)] internal static extern IntPtr gst_event_new_segment(ref Segment segment);
    [DllImport(GstLib)] internal static extern void gst_event_parse_segment(IntPtr ev, out IntPtr segment);
    [DllImport(GstLib)] internal static extern ulong gst_segment_to_running_time(ref Segment segment, Format format, ulong position);
    [DllImport(GstLib)] internal static extern ulong gst_segment_to_stream_time(ref Segment segment, Format format, ulong position);

    [DllImport(GstLib)] internal static extern IntPtr gst_sample_get_buffer(IntPtr sample);
    [DllImport(GstLib)] internal static extern IntPtr gst_sample_get_caps(IntPtr sample);
    [DllImport(GstLib)] internal static extern IntPtr gst_sample_get_segment(IntPtr sample);

    [DllImport(GstLib)] internal static extern void gst_message_parse_buffering(IntPtr msg, out int percent);
    [DllImport(GstLib)] internal static extern bool gst_message_parse_context_type(IntPtr msg, out IntPtr contextType);
    [DllImport(GstLib)] internal static extern void gst_message_parse_error(IntPtr msg, out IntPtr gerror, out IntPtr debug);
    [DllImport(GstLib)] internal static extern void gst_message_parse_error_details(IntPtr msg, out IntPtr structure);
    [DllImport(GstLib)] internal static extern void gst_message_parse_progress(IntPtr msg, out ProgressType type, out IntPtr code, out IntPtr text);
    [DllImport(GstLib)]
    internal static extern void gst_message_parse_qos(IntPtr msg, out bool live, out ulong runningTime, out ulong streamTime,
        out ulong timestamp, out ulong duration);
    [DllImport(GstLib)] internal static extern void gst_message_parse_reset_time(IntPtr msg, out ulong runningTime);
    [DllImport(GstLib)] internal static extern void gst_message_parse_state_changed(IntPtr msg, out State oldState, out State newState, out State pending);
    [DllImport(GstLib)] internal static extern void gst_message_parse_stream_collection(IntPtr msg, out IntPtr collection);
    [DllImport(GstLib)] internal static extern void gst_message_parse_streams_selected(IntPtr msg, out IntPtr collection);
    [DllImport(GstLib)] internal static extern void gst_message_parse_tag(IntPtr msg, out IntPtr tagList);

    [DllImport(GstLib)] internal static extern IntPtr gst_device_get_caps(IntPtr device);
    [DllImport(GstLib)] internal static extern IntPtr gst_device_get_display_name(IntPtr device);
    [DllImport(GstLib)] internal static extern IntPtr gst_device_get_properties(IntPtr device);
    [DllImport(GstLib)] internal static extern IntPtr gst_device_monitor_new();
    [DllImport(GstLib)] internal static extern uint gst_device_monitor_add_filter(IntPtr monitor, string? classes, IntPtr caps);
    [DllImport(GstLib)] internal static extern bool gst_device_monitor_start(IntPtr monitor);
    [DllImport(GstLib)] internal static extern void gst_device_monitor_stop(IntPtr monitor);
    [DllImport(GstLib)] internal static extern IntPtr gst_device_monitor_get_devices(IntPtr monitor);

    [DllImport(GstAppLib)] internal static extern IntPtr gst_app_sink_pull_sample(IntPtr sink);
    [DllImport(GstAppLib)] internal static extern IntPtr gst_app_sink_pull_preroll(IntPtr sink);
    [DllImport(GstBaseLib)] internal static extern IntPtr gst_base_sink_get_last_sample(IntPtr sink);
}
