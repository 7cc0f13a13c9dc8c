// Replaces gstreamer-sharp's GLib interop: the libglib-2.0 / libgobject-2.0 entry points the
// binding uses. The Windows DLL names are mapped to lib*.so.0 on Linux by the host's resolver.
using System.Runtime.InteropServices;

namespace GLib;

internal static class GLibNative
{
    internal const string GLibLib = "glib-2.0-0.dll";
    internal const string GObjectLib = "gobject-2.0-0.dll";

    // GValue: { GType g_type; union data[2] } (24 bytes on 64-bit).
    internal const int GValueSize = 24;

    // Fundamental type numbers (G_TYPE_MAKE_FUNDAMENTAL(n) = n << 2).
    internal const int TypeBoolean = 20, TypeInt = 24, TypeUInt = 28, TypeLong = 32, TypeULong = 36,
        TypeInt64 = 40, TypeUInt64 = 44, TypeEnum = 48, TypeFlags = 52, TypeFloat = 56, TypeDouble = 60,
        TypeString = 64, TypePointer = 68, TypeBoxed = 72, TypeObject = 80;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ClosureMarshal(IntPtr closure, IntPtr returnValue, uint nParams, IntPtr paramValues,
        IntPtr invocationHint, IntPtr marshalData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ClosureNotify(IntPtr data, IntPtr closure);

    [DllImport(GLibLib)] internal static extern void g_free(IntPtr mem);
    [DllImport(GLibLib)] internal static extern void g_error_free(IntPtr error);
    [DllImport(GLibLib)] internal static extern void g_list_free(IntPtr list);
    [DllImport(GLibLib)] internal static extern IntPtr g_main_loop_new(IntPtr context, bool isRunning);
    [DllImport(GLibLib)] internal static extern void g_main_loop_run(IntPtr loop);
    [DllImport(GLibLib)]
    internal static extern void g_log([MarshalAs(UnmanagedType.LPUTF8Str)] string domain, int level,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string format, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

    [DllImport(GObjectLib)] internal static extern IntPtr g_object_ref(IntPtr obj);
    [DllImport(GObjectLib)] internal static extern void g_object_unref(IntPtr obj);
    [DllImport(GObjectLib)] internal static extern IntPtr g_object_ref_sink(IntPtr obj);
    [DllImport(GObjectLib)] internal static extern bool g_object_is_floating(IntPtr obj);
    [DllImport(GObjectLib)] internal static extern void g_object_force_floating(IntPtr obj);
    [DllImport(GObjectLib)]
    internal static extern IntPtr g_object_class_find_property(IntPtr klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(GObjectLib)]
    internal static extern void g_object_set_property(IntPtr obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr value);
    [DllImport(GObjectLib)]
    internal static extern void g_object_get_property(IntPtr obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr value);

    [DllImport(GObjectLib)] internal static extern IntPtr g_type_name(IntPtr type);
    [DllImport(GObjectLib)] internal static extern IntPtr g_type_parent(IntPtr type);
    [DllImport(GObjectLib)] internal static extern IntPtr g_type_fundamental(IntPtr type);

    [DllImport(GObjectLib)] internal static extern IntPtr g_value_init(IntPtr value, IntPtr type);
    [DllImport(GObjectLib)] internal static extern void g_value_unset(IntPtr value);
    [DllImport(GObjectLib)] internal static extern void g_value_set_boolean(IntPtr v, bool x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_int(IntPtr v, int x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_uint(IntPtr v, uint x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_long(IntPtr v, CLong x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_ulong(IntPtr v, CULong x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_int64(IntPtr v, long x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_uint64(IntPtr v, ulong x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_enum(IntPtr v, int x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_flags(IntPtr v, uint x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_float(IntPtr v, float x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_double(IntPtr v, double x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_string(IntPtr v, [MarshalAs(UnmanagedType.LPUTF8Str)] string? x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_boxed(IntPtr v, IntPtr x);
    [DllImport(GObjectLib)] internal static extern void g_value_set_object(IntPtr v, IntPtr x);
    [DllImport(GObjectLib)] internal static extern bool g_value_get_boolean(IntPtr v);
    [DllImport(GObjectLib)] internal static extern int g_value_get_int(IntPtr v);
    [DllImport(GObjectLib)] internal static extern uint g_value_get_uint(IntPtr v);
    [DllImport(GObjectLib)] internal static extern CLong g_value_get_long(IntPtr v);
    [DllImport(GObjectLib)] internal static extern CULong g_value_get_ulong(IntPtr v);
    [DllImport(GObjectLib)] internal static extern long g_value_get_int64(IntPtr v);
    [DllImport(GObjectLib)] internal static extern ulong g_value_get_uint64(IntPtr v);
    [DllImport(GObjectLib)] internal static extern int g_value_get_enum(IntPtr v);
    [DllImport(GObjectLib)] internal static extern uint g_value_get_flags(IntPtr v);
    [DllImport(GObjectLib)] internal static extern float g_value_get_float(IntPtr v);
    [DllImport(GObjectLib)] internal static extern double g_value_get_double(IntPtr v);
    [DllImport(GObjectLib)] internal static extern IntPtr g_value_get_string(IntPtr v);
    [DllImport(GObjectLib)] internal static extern IntPtr g_value_get_boxed(IntPtr v);
    [DllImport(GObjectLib)] internal static extern IntPtr g_value_get_object(IntPtr v);
    [DllImport(GObjectLib)] internal static extern IntPtr g_value_get_pointer(IntPtr v);

    [DllImport(GObjectLib)] internal static extern IntPtr g_closure_new_simple(uint sizeofClosure, IntPtr data);
    [DllImport(GObjectLib)] internal static extern void g_closure_set_marshal(IntPtr closure, ClosureMarshal marshal);
    [DllImport(GObjectLib)] internal static extern void g_closure_add_finalize_notifier(IntPtr closure, IntPtr data, ClosureNotify notify);
    [DllImport(GObjectLib)]
    internal static extern ulong g_signal_connect_closure(IntPtr instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string signal, IntPtr closure, bool after);
    [DllImport(GObjectLib)] internal static extern void g_signal_handler_disconnect(IntPtr instance, ulong id);

    internal static string? TakeString(IntPtr s)
    {
        if (s == IntPtr.Zero)
            return null;
        var result = Marshal.PtrToStringUTF8(s);
        g_free(s);
        return result;
    }

    // G_TYPE_FROM_INSTANCE: the instance's class pointer, whose first field is the GType.
    internal static IntPtr TypeOfInstance(IntPtr instance) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance));

    internal static string TypeName(IntPtr type) => Marshal.PtrToStringUTF8(g_type_name(type)) ?? "";

    // Writes through GLib's logging, like the g_warning that g_object_set gives in C.
    internal static void Warn(string message) => g_log("GstSharp", 1 << 4, "%s", message);
}
