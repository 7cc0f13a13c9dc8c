// Replaces gstreamer-sharp's GLib.Value: a property or signal value already turned into its managed
// form (GStreamer boxed types become their wrappers), plus the GValue conversions behind it.
using System.Runtime.InteropServices;
using static GLib.GLibNative;

namespace GLib;

/// <summary>
/// Unlike glib-sharp's Value, which is laid out as a native GValue and has public constructors for
/// bool, int, string and other types, this struct only carries a value already converted to managed
/// form.
/// </summary>
public readonly struct Value
{
    internal Value(object? val) => Val = val;

    public object? Val { get; }

    /// <summary>
    /// Opaque is the only explicit conversion here; glib-sharp's Value also converts explicitly to
    /// bool, int, string and other types.
    /// </summary>
    public static explicit operator Opaque?(Value value) => (Opaque?)value.Val;

    // Reads a GValue into a managed value. Boxed GStreamer values get a wrapper holding its own
    // reference (or copy), so the result outlives the GValue.
    internal static object? ToManaged(IntPtr gvalue)
    {
        var type = Marshal.ReadIntPtr(gvalue);
        switch ((int)g_type_fundamental(type))
        {
            case TypeBoolean: return g_value_get_boolean(gvalue);
            case TypeInt: return g_value_get_int(gvalue);
            case TypeUInt: return g_value_get_uint(gvalue);
            case TypeLong: return (long)g_value_get_long(gvalue).Value;
            case TypeULong: return (ulong)g_value_get_ulong(gvalue).Value;
            case TypeInt64: return g_value_get_int64(gvalue);
            case TypeUInt64: return g_value_get_uint64(gvalue);
            case TypeEnum: return g_value_get_enum(gvalue);
            case TypeFlags: return g_value_get_flags(gvalue);
            case TypeFloat: return g_value_get_float(gvalue);
            case TypeDouble: return g_value_get_double(gvalue);
            case TypeString: return Marshal.PtrToStringUTF8(g_value_get_string(gvalue));
            case TypePointer: return g_value_get_pointer(gvalue);
            case TypeObject: return Object.GetObject(g_value_get_object(gvalue));
            case TypeBoxed:
                var boxed = g_value_get_boxed(gvalue);
                if (boxed == IntPtr.Zero)
                    return null;
                return TypeName(type) switch
                {
                    "GstCaps" => new Gst.Caps(boxed, false),
                    "GstSample" => new Gst.Sample(boxed, false),
                    "GstBuffer" => new Gst.Buffer(boxed, false),
                    "GstBufferList" => new Gst.BufferList(boxed, false),
                    "GstMessage" => new Gst.Message(boxed, false),
                    "GstEvent" => new Gst.Event(boxed, false),
                    "GstTagList" => new Gst.TagList(boxed, false),
                    "GstStructure" => new Gst.Structure(Gst.GstNative.gst_structure_copy(boxed), true, null),
                    _ => boxed
                };
            default: return null;
        }
    }

    // Writes a managed value into an initialised GValue; GLib converts an int to an enum or flags.
    internal static void Set(IntPtr gvalue, object? val)
    {
        var type = Marshal.ReadIntPtr(gvalue);
        switch ((int)g_type_fundamental(type))
        {
            case TypeBoolean: g_value_set_boolean(gvalue, Convert.ToBoolean(val)); break;
            case TypeInt: g_value_set_int(gvalue, Convert.ToInt32(val)); break;
            case TypeUInt: g_value_set_uint(gvalue, Convert.ToUInt32(val)); break;
            case TypeLong: g_value_set_long(gvalue, new CLong((nint)Convert.ToInt64(val))); break;
            case TypeULong: g_value_set_ulong(gvalue, new CULong((nuint)Convert.ToUInt64(val))); break;
            case TypeInt64: g_value_set_int64(gvalue, Convert.ToInt64(val)); break;
            case TypeUInt64: g_value_set_uint64(gvalue, Convert.ToUInt64(val)); break;
            case TypeEnum: g_value_set_enum(gvalue, Convert.ToInt32(val)); break;
            case TypeFlags: g_value_set_flags(gvalue, Convert.ToUInt32(val)); break;
            case TypeFloat: g_value_set_float(gvalue, Convert.ToSingle(val)); break;
            case TypeDouble: g_value_set_double(gvalue, Convert.ToDouble(val)); break;
            case TypeString: g_value_set_string(gvalue, val?.ToString()); break;
            case TypeBoxed when val is null or Opaque: g_value_set_boxed(gvalue, (val as Opaque)?.Handle ?? IntPtr.Zero); break;
            case TypeObject when val is null or Object: g_value_set_object(gvalue, (val as Object)?.Handle ?? IntPtr.Zero); break;
            default:
                throw new ArgumentException($"Cannot store a {val?.GetType().Name ?? "null"} in a value of type {TypeName(type)}");
        }
    }

    // Runs body over a zeroed GValue initialised to type, unset afterwards.
    internal static T WithGValue<T>(IntPtr type, Func<IntPtr, T> body)
    {
        var gvalue = Marshal.AllocHGlobal(GValueSize);
        try
        {
            for (var i = 0; i < GValueSize; i += 8)
                Marshal.WriteInt64(gvalue, i, 0);
            g_value_init(gvalue, type);
            try
            {
                return body(gvalue);
            }
            finally
            {
                g_value_unset(gvalue);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(gvalue);
        }
    }
}
