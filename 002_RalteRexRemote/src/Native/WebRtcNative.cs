/*
 * Wraps the GStreamer, GLib and GObject C functions that the remote-access code calls, and adapts
 * native callbacks to managed code. Signals work through tokens. Register puts a target in Targets
 * and returns a token, the Connect methods pass that token as the handler's user data, and each
 * native callback calls Dispatch, which looks the token up and calls the target. Promises work
 * through a GCHandle instead: it points at the reply action and is freed by the destroy notify.
 * The remaining helpers copy and free GLib strings and GErrors, read properties through zeroed
 * stack GValues, collect the elements of a bin, and compute a pipeline's running time.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NLog;

namespace RalteRex.Remote.Native;

/// <summary>
/// The C API of GStreamer, its WebRTC, SDP, app and video libraries, GObject and GLib, as the
/// remote-access code calls it, plus the glue that turns GObject signals and promises into calls
/// on managed objects. The DLL names are the Windows ones; elsewhere the process's DllImport
/// resolver maps them to the system's shared libraries.
/// </summary>
internal static class WebRtcNative
{
    private const string Gst = "gstreamer-1.0-0.dll";
    private const string GstWebRtc = "gstwebrtc-1.0-0.dll";
    private const string GstSdp = "gstsdp-1.0-0.dll";
    private const string GstApp = "gstapp-1.0-0.dll";
    private const string GstVideo = "gstvideo-1.0-0.dll";
    private const string GObject = "gobject-2.0-0.dll";
    private const string GLib = "glib-2.0-0.dll";

    /// <summary>
    /// Used only to log exceptions that Dispatch and OnPromise catch, so that those exceptions
    /// never propagate into native code.
    /// </summary>
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    // GstState and GstMessageType values.
    public const int GST_STATE_NULL = 1;
    public const int GST_STATE_PLAYING = 4;
    public const int GST_MESSAGE_EOS = 1;
    public const int GST_MESSAGE_ERROR = 2;

    /// <summary>Receives the signals connected through <see cref="ConnectIce"/>, <see cref="ConnectSimple"/>
    /// and <see cref="ConnectPtr"/>, on GStreamer's threads.</summary>
    public interface ISignalTarget
    {
        /// <summary>
        /// The candidate is an empty string when the native pointer was null.
        /// </summary>
        void OnIceCandidate(uint mline, string candidate);
        /// <summary>
        /// Arg is 0 for simple signals and the signal's raw pointer argument for pointer signals;
        /// the receiver decides what that pointer means and who owns it.
        /// </summary>
        void OnSignal(string signal, nint arg);
    }

    // --- signals -------------------------------------------------------------------------------

    // A signal's user data is a token, not a pointer to the managed object: a signal that fires
    // after Unregister finds nothing and is dropped.
    private static readonly ConcurrentDictionary<nint, ISignalTarget> Targets = new();
    /// <summary>
    /// Interlocked.Increment starting from 0 makes the first token 1, so 0 is never handed out, and
    /// a token is not reused within the process.
    /// </summary>
    private static long _nextTarget;

    // One native callback per signal name, kept alive for the life of the process.
    private static readonly ConcurrentDictionary<string, Delegate> Callbacks = new();

    /// <summary>
    /// These signatures follow GObject's callback convention: the instance comes first, then the
    /// signal's arguments, then the user data, which here is the token.
    /// </summary>
    private delegate void IceCallback(nint element, uint mline, nint candidate, nint target);
    private delegate void SimpleCallback(nint instance, nint target);
    private delegate void PtrCallback(nint instance, nint arg, nint target);

    /// <summary>
    /// Held in a static field so the delegate stays reachable and its function pointer stays valid.
    /// The candidate text is copied without being freed.
    /// </summary>
    private static readonly IceCallback OnIce = (_, mline, candidate, target) =>
        Dispatch(target, "on-ice-candidate", t => t.OnIceCandidate(mline, PeekString(candidate) ?? ""));

    /// <summary>
    /// Call this before any Connect method: a signal whose token is not yet in Targets is dropped
    /// by Dispatch. The first call returns 1, the next 2, and so on, even across threads.
    /// </summary>
    public static nint Register(ISignalTarget target)
    {
        var token = (nint)Interlocked.Increment(ref _nextTarget);
        Targets[token] = target;
        return token;
    }

    /// <summary>
    /// An unknown token is ignored. The native handlers stay connected until DisconnectAll, but
    /// they find nothing and do nothing.
    /// </summary>
    public static void Unregister(nint token) => Targets.TryRemove(token, out _);

    /// <summary>
    /// The handler id is discarded and there is no destroy notify, so the only way to disconnect is
    /// DisconnectAll, which matches on the token.
    /// </summary>
    public static void ConnectIce(nint element, nint target) =>
        g_signal_connect_data(element, "on-ice-candidate", Marshal.GetFunctionPointerForDelegate(OnIce), target, 0, 0);

    /// <summary>A signal with no argument besides the instance.</summary>
    public static void ConnectSimple(nint instance, string signal, nint target) =>
        g_signal_connect_data(instance, signal, Marshal.GetFunctionPointerForDelegate(Callbacks.GetOrAdd(signal,
            name => new SimpleCallback((_, t) => Dispatch(t, name, s => s.OnSignal(name, 0))))), target, 0, 0);

    /// <summary>A signal with one pointer argument besides the instance.</summary>
    public static void ConnectPtr(nint instance, string signal, nint target) =>
        g_signal_connect_data(instance, signal, Marshal.GetFunctionPointerForDelegate(Callbacks.GetOrAdd(signal + "/ptr",
            _ => new PtrCallback((_, arg, t) => Dispatch(t, signal, s => s.OnSignal(signal, arg))))), target, 0, 0);

    /// <summary>Disconnects every handler connected on <paramref name="instance"/> for this target.</summary>
    public static void DisconnectAll(nint instance, nint target) =>
        g_signal_handlers_disconnect_matched(instance, 16 /* G_SIGNAL_MATCH_DATA */, 0, 0, 0, 0, target);

    /// <summary>
    /// Runs on whatever thread emitted the signal, so the target must handle its own
    /// synchronisation.
    /// </summary>
    private static void Dispatch(nint token, string signal, Action<ISignalTarget> call)
    {
        // A signal that arrives after Unregister, or for a token that was never registered, ends
        // here silently.
        if (!Targets.TryGetValue(token, out var target))
            return;
        // An exception must not unwind into GStreamer's thread.
        try { call(target); }
        catch (Exception e) { Log.Error(e, "[Remote] Handling the signal '{0}' failed", signal); }
    }

    /// <summary>
    /// Emits an action signal that takes two arguments; each is a string, an unsigned integer, a
    /// pointer or null. Returns what the signal returns (a new reference), or 0.
    /// </summary>
    public static nint Emit(nint instance, string signal, object? a, object? b)
    {
        // Every argument is passed as one pointer-sized integer, which the variadic C function
        // reads the same way on x86-64 and arm64.
        nint sa = Arg(a), sb = Arg(b);
        // The finally block frees the UTF-8 copies whether the native call returns or throws.
        try
        {
            // Result is the location the signal writes its return value to; it is passed right
            // after the two arguments.
            g_signal_emit_by_name(instance, signal, sa, sb, out var result);
            return result;
        }
        finally
        {
            // Only string arguments were allocated by Arg; uints and pointers belong to the caller
            // and are not freed here.
            if (a is string) Marshal.FreeCoTaskMem(sa);
            if (b is string) Marshal.FreeCoTaskMem(sb);
        }
    }

    /// <summary>
    /// Supports only these types: an int must be cast to uint, for example, or it throws here
    /// before any native call. A uint 5 becomes the pointer-sized value 5.
    /// </summary>
    private static nint Arg(object? value) => value switch
    {
        null => 0,
        string s => Marshal.StringToCoTaskMemUTF8(s),
        uint u => (nint)u,
        nint p => p,
        _ => throw new ArgumentException($"unsupported signal argument {value.GetType().Name}"),
    };

    // --- promises ------------------------------------------------------------------------------

    private delegate void PromiseCallback(nint promise, nint data);
    /// <summary>
    /// Called by GStreamer when it drops the promise's user data.
    /// </summary>
    private delegate void DestroyNotify(nint data);

    /// <summary>
    /// Runs when the promise changes state. gst_promise_wait reports the result, and only a replied
    /// promise has a reply structure to read.
    /// </summary>
    private static readonly PromiseCallback OnPromise = (promise, data) =>
    {
        // The reply belongs to the promise; it is 0 when the promise was interrupted or expired.
        var reply = gst_promise_wait(promise) == 2 /* GST_PROMISE_RESULT_REPLIED */ ? gst_promise_get_reply(promise) : 0;
        // Recovers the action from the GCHandle given as user data. The handle is freed later by
        // FreeHandle, not here.
        try { ((Action<nint>)GCHandle.FromIntPtr(data).Target!)(reply); }
        catch (Exception e) { Log.Error(e, "[Remote] Handling a promise reply failed"); }
    };

    /// <summary>
    /// Freeing the handle lets the action and whatever it captures be collected; without this the
    /// action would stay pinned in memory forever.
    /// </summary>
    private static readonly DestroyNotify FreeHandle = data => GCHandle.FromIntPtr(data).Free();

    /// <summary>A promise that calls <paramref name="onReply"/> with its reply structure.</summary>
    public static nint NewPromise(Action<nint> onReply) =>
        gst_promise_new_with_change_func(Marshal.GetFunctionPointerForDelegate(OnPromise),
            GCHandle.ToIntPtr(GCHandle.Alloc(onReply)), Marshal.GetFunctionPointerForDelegate(FreeHandle));

    // --- strings and errors --------------------------------------------------------------------

    /// <summary>A GError's message; the error is freed.</summary>
    public static string TakeGError(nint error)
    {
        // A null error produces an empty string instead of a crash.
        if (error == 0)
            return "";
        // The message is read before g_error_free, because the string belongs to the error.
        // GErrorMessage reads the pointer at byte 8, after the 32-bit domain and 32-bit code.
        var message = GErrorMessage(error);
        g_error_free(error);
        return message;
    }

    /// <summary>A GError's message (GError: domain, code, then the message pointer).</summary>
    public static string GErrorMessage(nint error) =>
        error == 0 ? "" : PeekString(Marshal.ReadIntPtr(error, 8)) ?? "";

    /// <summary>A string GLib handed over; it is freed.</summary>
    public static string? TakeString(nint text)
    {
        // The text is copied into a managed string first, because g_free releases the native
        // memory it was read from.
        var s = PeekString(text);
        g_free(text);
        return s;
    }

    /// <summary>
    /// Returns null, not "", for a null pointer, so callers can tell a missing string from an empty
    /// one. It never frees the text.
    /// </summary>
    public static string? PeekString(nint text) => text == 0 ? null : Marshal.PtrToStringUTF8(text);

    /// <summary>
    /// gst_object_get_name returns a new copy, which TakeString frees; an object without a name
    /// gives "".
    /// </summary>
    public static string Name(nint gstObject) => TakeString(gst_object_get_name(gstObject)) ?? "";

    // --- properties ----------------------------------------------------------------------------

    public static unsafe int GetEnumProperty(nint instance, string property, nint enumType)
    {
        // The GValue is a zeroed 24-byte stack buffer, because g_value_init expects an
        // uninitialised, zero-filled value. EnumType comes from one of the *_get_type functions
        // below.
        var value = stackalloc byte[GValueSize];
        new Span<byte>(value, GValueSize).Clear();
        g_value_init(value, enumType);
        g_object_get_property(instance, property, value);
        var result = g_value_get_enum(value);
        // Unset releases whatever the GValue holds before the stack buffer goes away.
        g_value_unset(value);
        return result;
    }

    /// <summary>An object property, with a reference the caller releases; 0 when unset.</summary>
    public static nint GetObjectProperty(nint instance, string property)
    {
        // The trailing 0 ends g_object_get's variadic list; value stays as written by GLib, with 0
        // for an unset object property.
        g_object_get_ptr(instance, property, out var value, 0);
        return value;
    }

    public static string? GetStringProperty(nint instance, string property)
    {
        // A string property comes back as a new copy, which TakeString frees after copying it.
        g_object_get_ptr(instance, property, out var value, 0);
        return TakeString(value);
    }

    public static uint GetUIntProperty(nint instance, string property)
    {
        // The property must really be a uint, because g_object_get writes by the property's own
        // type.
        g_object_get_uint(instance, property, out var value, 0);
        return value;
    }

    public static ulong GetUInt64Property(nint instance, string property)
    {
        g_object_get_uint64(instance, property, out var value, 0);
        return value;
    }

    // GValue: the type, then two 64-bit data words.
    private const int GValueSize = 24;

    // --- elements ------------------------------------------------------------------------------

    /// <summary>Every element made by <paramref name="factory"/> inside the bin, at any depth,
    /// each with a reference the caller releases.</summary>
    public static unsafe List<nint> FindByFactory(nint bin, string factory)
    {
        List<nint> found = [];
        // A null iterator gives an empty list.
        var iterator = gst_bin_iterate_all_by_element_factory_name(bin, factory);
        if (iterator == 0)
            return found;
        // One zeroed GValue is reused for every item, with g_value_reset between items and
        // g_value_unset at the end.
        var item = stackalloc byte[GValueSize];
        new Span<byte>(item, GValueSize).Clear();
        while (true)
        {
            var result = gst_iterator_next(iterator, item);
            if (result == 1 /* GST_ITERATOR_OK */)
            {
                // g_value_get_object adds no reference, so gst_object_ref takes one for the caller
                // before g_value_reset drops the GValue's own.
                found.Add(gst_object_ref(g_value_get_object(item)));
                g_value_reset(item);
            }
            else if (result == 2 /* GST_ITERATOR_RESYNC: the bin changed, start over */)
            {
                // After a resync the iteration starts over, so the references already taken are
                // released and the list cleared; otherwise elements would appear twice and leak.
                found.ForEach(gst_object_unref);
                found.Clear();
                gst_iterator_resync(iterator);
            }
            else
            {
                // Any other result, done or error, ends the loop with what was collected; after an
                // error that may be a partial list.
                break;
            }
        }
        g_value_unset(item);
        gst_iterator_free(iterator);
        return found;
    }

    /// <summary>The pipeline's running time, or null while it has no clock (not playing).</summary>
    public static ulong? RunningTime(nint element)
    {
        // gst_element_get_clock returns a reference, or 0 while the element has no clock.
        var clock = gst_element_get_clock(element);
        if (clock == 0)
            return null;
        // The clock reference is released right after the time is read.
        var now = gst_clock_get_time(clock);
        gst_object_unref(clock);
        // Running time is clock time minus base time, in nanoseconds. For example, a clock at
        // 10,000,000,000 with base 7,000,000,000 gives 3,000,000,000, which is 3 s.
        return now - gst_element_get_base_time(element);
    }

    // --- GLib and GObject ----------------------------------------------------------------------

    [DllImport(GLib)] public static extern void g_free(nint mem);
    [DllImport(GLib)] public static extern void g_error_free(nint error);
    [DllImport(GLib)] public static extern unsafe nint g_bytes_new(byte* data, nuint size);
    [DllImport(GLib)] public static extern void g_bytes_unref(nint bytes);

    [DllImport(GObject)] public static extern nint g_object_ref(nint instance);
    [DllImport(GObject)] public static extern void g_object_unref(nint instance);
    /// <summary>
    /// The private GValue functions take a pointer to the stack buffers used by GetEnumProperty and
    /// FindByFactory.
    /// </summary>
    [DllImport(GObject)] private static extern unsafe void g_value_init(byte* value, nint type);
    [DllImport(GObject)] private static extern unsafe void g_value_unset(byte* value);
    [DllImport(GObject)] private static extern unsafe void g_value_reset(byte* value);
    [DllImport(GObject)] private static extern unsafe int g_value_get_enum(byte* value);
    [DllImport(GObject)] private static extern unsafe nint g_value_get_object(byte* value);
    [DllImport(GObject)] public static extern nint g_value_get_boxed(nint value);
    [DllImport(GObject)] private static extern unsafe void g_object_get_property(nint instance, string property, byte* value);
    /// <summary>
    /// Returns the handler id; the Connect methods ignore it.
    /// </summary>
    [DllImport(GObject)] private static extern nuint g_signal_connect_data(nint instance, string signal, nint handler, nint data, nint destroy, int flags);
    /// <summary>
    /// Mask 16 matches handlers by user data alone, so every handler carrying this token is
    /// removed, whatever the signal.
    /// </summary>
    [DllImport(GObject)] private static extern uint g_signal_handlers_disconnect_matched(nint instance, int mask, uint signal, uint detail, nint closure, nint func, nint data);

    // Variadic functions, declared with fixed arguments that are all pointer-sized or int: these
    // travel in the same registers whether the callee reads them as fixed or variadic arguments
    // (x86-64 System V and Windows, arm64 AAPCS64 and Windows). Each list ends with the NULL the
    // function expects.
    [DllImport(GObject)] private static extern void g_signal_emit_by_name(nint instance, string signal, nint a, nint b, out nint result);
    /// <summary>
    /// The overload must match the property's type, because g_object_set reads each value as that
    /// type; a 64-bit property given a 32-bit int would be read wrongly. Callers pass 0 as end.
    /// </summary>
    [DllImport(GObject, EntryPoint = "g_object_set")] public static extern void g_object_set_int(nint instance, string property, int value, nint end);
    [DllImport(GObject, EntryPoint = "g_object_set")] public static extern void g_object_set_int64(nint instance, string property, long value, nint end);
    [DllImport(GObject, EntryPoint = "g_object_set")] public static extern void g_object_set_pointer(nint instance, string property, nint value, nint end);
    [DllImport(GObject, EntryPoint = "g_object_set")] public static extern void g_object_set_string(nint instance, string property, string value, nint end);
    [DllImport(GObject, EntryPoint = "g_object_get")] private static extern void g_object_get_ptr(nint instance, string property, out nint value, nint end);
    [DllImport(GObject, EntryPoint = "g_object_get")] private static extern void g_object_get_uint(nint instance, string property, out uint value, nint end);
    [DllImport(GObject, EntryPoint = "g_object_get")] private static extern void g_object_get_uint64(nint instance, string property, out ulong value, nint end);

    // --- GStreamer core ------------------------------------------------------------------------

    [DllImport(Gst)] public static extern nint gst_parse_launch(string description, out nint error);
    [DllImport(Gst)] public static extern nint gst_parse_bin_from_description(string description, int ghostUnlinkedPads, out nint error);
    [DllImport(Gst)] public static extern nint gst_pipeline_new(string name);
    [DllImport(Gst)] public static extern int gst_bin_add(nint bin, nint element);
    [DllImport(Gst)] public static extern int gst_bin_remove(nint bin, nint element);
    [DllImport(Gst)] public static extern nint gst_bin_get_by_name(nint bin, string name);
    [DllImport(Gst)] private static extern nint gst_bin_iterate_all_by_element_factory_name(nint bin, string factory);
    [DllImport(Gst)] private static extern unsafe int gst_iterator_next(nint iterator, byte* item);
    [DllImport(Gst)] private static extern void gst_iterator_resync(nint iterator);
    [DllImport(Gst)] private static extern void gst_iterator_free(nint iterator);
    [DllImport(Gst)] public static extern nint gst_object_ref(nint instance);
    [DllImport(Gst)] public static extern void gst_object_unref(nint instance);
    [DllImport(Gst)] public static extern nint gst_object_get_parent(nint instance);
    [DllImport(Gst)] private static extern nint gst_object_get_name(nint instance);
    [DllImport(Gst)] public static extern nint gst_mini_object_ref(nint instance);
    [DllImport(Gst)] public static extern void gst_mini_object_unref(nint instance);
    [DllImport(Gst)] public static extern nint gst_element_factory_find(string name);
    /// <summary>
    /// Returns a GstStateChangeReturn as an int.
    /// </summary>
    [DllImport(Gst)] public static extern int gst_element_set_state(nint element, int state);
    [DllImport(Gst)] public static extern int gst_element_sync_state_with_parent(nint element);
    [DllImport(Gst)] public static extern nint gst_element_get_bus(nint element);
    [DllImport(Gst)] public static extern nint gst_element_get_static_pad(nint element, string name);
    [DllImport(Gst)] public static extern nint gst_element_request_pad_simple(nint element, string name);
    [DllImport(Gst)] public static extern void gst_element_release_request_pad(nint element, nint pad);
    [DllImport(Gst)] private static extern nint gst_element_get_clock(nint element);
    [DllImport(Gst)] private static extern ulong gst_element_get_base_time(nint element);
    [DllImport(Gst)] private static extern ulong gst_clock_get_time(nint clock);
    /// <summary>
    /// Types is a bit mask; GST_MESSAGE_EOS | GST_MESSAGE_ERROR is 3.
    /// </summary>
    [DllImport(Gst)] public static extern nint gst_bus_timed_pop_filtered(nint bus, ulong timeout, int types);
    /// <summary>
    /// Error and debug are new allocations, which the caller frees with TakeGError and TakeString.
    /// </summary>
    [DllImport(Gst)] public static extern void gst_message_parse_error(nint message, out nint error, out nint debug);
    [DllImport(Gst)] public static extern void gst_message_parse_warning(nint message, out nint error, out nint debug);
    [DllImport(Gst)] public static extern int gst_pad_link(nint src, nint sink);
    [DllImport(Gst)] public static extern int gst_pad_unlink(nint src, nint sink);
    [DllImport(Gst)] public static extern int gst_pad_has_current_caps(nint pad);
    [DllImport(Gst)] public static extern int gst_pad_send_event(nint pad, nint ev);
    [DllImport(Gst)] public static extern nint gst_pad_get_sticky_event(nint pad, int type, uint index);
    /// <summary>
    /// The probe id is a C unsigned long, and CULong keeps it the right size on every platform.
    /// </summary>
    [DllImport(Gst)] public static extern CULong gst_pad_add_probe(nint pad, int mask, nint callback, nint data, nint destroy);
    [DllImport(Gst)] public static extern nint gst_pad_probe_info_get_buffer(nint info);
    [DllImport(Gst)] public static extern nint gst_pad_probe_info_get_buffer_list(nint info);
    [DllImport(Gst)] public static extern nint gst_pad_probe_info_get_event(nint info);
    [DllImport(Gst)] public static extern nint gst_event_get_structure(nint ev);
    [DllImport(Gst)] public static extern void gst_event_parse_segment(nint ev, out nint segment);
    [DllImport(Gst)] public static extern ulong gst_segment_to_running_time(nint segment, int format, ulong position);
    [DllImport(Gst)] public static extern nuint gst_buffer_get_size(nint buffer);
    [DllImport(Gst)] public static extern nint gst_buffer_copy_region(nint buffer, int flags, nuint offset, nint size);
    /// <summary>
    /// Two entry points for gst_buffer_extract read 2 or 4 bytes directly into a ushort or uint.
    /// Size must not exceed that width, and the call returns how many bytes were copied.
    /// </summary>
    [DllImport(Gst)] public static extern nuint gst_buffer_extract(nint buffer, nuint offset, out ushort dest, nuint size);
    [DllImport(Gst, EntryPoint = "gst_buffer_extract")] public static extern nuint gst_buffer_extract_uint(nint buffer, nuint offset, out uint dest, nuint size);
    [DllImport(Gst)] public static extern nuint gst_buffer_list_calculate_size(nint list);
    [DllImport(Gst)] public static extern nint gst_buffer_list_get(nint list, uint index);
    [DllImport(Gst)] public static extern nint gst_caps_from_string(string caps);
    [DllImport(Gst)] public static extern nint gst_caps_get_structure(nint caps, uint index);
    [DllImport(Gst)] public static extern nint gst_structure_get_name(nint structure);
    [DllImport(Gst)] public static extern int gst_structure_has_name(nint structure, string name);
    [DllImport(Gst)] public static extern int gst_structure_get_int(nint structure, string field, out int value);
    [DllImport(Gst)] public static extern nint gst_structure_get_value(nint structure, string field);
    [DllImport(Gst)] public static extern nint gst_structure_to_string(nint structure);
    /// <summary>
    /// Used only by NewPromise and OnPromise, which handle the callback and handle ownership.
    /// </summary>
    [DllImport(Gst)] private static extern nint gst_promise_new_with_change_func(nint func, nint data, nint notify);
    [DllImport(Gst)] private static extern int gst_promise_wait(nint promise);
    [DllImport(Gst)] private static extern nint gst_promise_get_reply(nint promise);

    // --- WebRTC, SDP, app and video ------------------------------------------------------------

    [DllImport(GstWebRtc)] public static extern nint gst_webrtc_session_description_new(int type, nint sdp);
    [DllImport(GstWebRtc)] public static extern void gst_webrtc_session_description_free(nint description);
    [DllImport(GstWebRtc)] public static extern int gst_webrtc_data_channel_send_string_full(nint channel, string text, out nint error);
    [DllImport(GstWebRtc)] public static extern int gst_webrtc_data_channel_send_data_full(nint channel, nint data, out nint error);
    /// <summary>
    /// These functions return the GTypes that GetEnumProperty needs to read the connection and
    /// gathering state properties.
    /// </summary>
    [DllImport(GstWebRtc)] public static extern nint gst_webrtc_peer_connection_state_get_type();
    [DllImport(GstWebRtc)] public static extern nint gst_webrtc_ice_connection_state_get_type();
    [DllImport(GstWebRtc)] public static extern nint gst_webrtc_ice_gathering_state_get_type();
    /// <summary>
    /// Returns a GstSDPResult; the message is valid only on success.
    /// </summary>
    [DllImport(GstSdp)] public static extern int gst_sdp_message_new_from_text(string text, out nint message);
    [DllImport(GstSdp)] public static extern nint gst_sdp_message_as_text(nint message);
    [DllImport(GstApp)] public static extern int gst_app_src_push_buffer(nint appsrc, nint buffer);
    [DllImport(GstApp)] public static extern void gst_app_src_set_caps(nint appsrc, nint caps);
    /// <summary>
    /// Bool is marshalled as a 4-byte value, which matches gboolean.
    /// </summary>
    [DllImport(GstVideo)] public static extern nint gst_video_event_new_upstream_force_key_unit(ulong runningTime, bool allHeaders, uint count);
}
