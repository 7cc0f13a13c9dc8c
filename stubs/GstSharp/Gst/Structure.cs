// Replaces gstreamer-sharp's Gst.Structure. A structure that belongs to caps or a message keeps
// that owner alive; one the wrapper owns is freed with it.
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

public class Structure : GLib.Opaque
{
    private readonly object? _owner;

    internal Structure(IntPtr raw, bool owned, object? owner) : base(raw, owned, false) => _owner = owner;

    protected override void Unref(IntPtr raw) => gst_structure_free(raw);

    public string Name => Marshal.PtrToStringUTF8(gst_structure_get_name(Handle)) ?? "";

    public bool HasField(string field) => gst_structure_has_field(Handle, field);

    public string? GetString(string field) => Marshal.PtrToStringUTF8(gst_structure_get_string(Handle, field));

    public bool GetInt(string field, out int value) => gst_structure_get_int(Handle, field, out value);

    public bool GetUint(string field, out uint value) => gst_structure_get_uint(Handle, field, out value);

    public bool GetFraction(string field, out int numerator, out int denominator) =>
        gst_structure_get_fraction(Handle, field, out numerator, out denominator);

    public override string ToString()
    {
        GC.KeepAlive(_owner);
        return GLib.GLibNative.TakeString(gst_structure_to_string(Handle)) ?? "";
    }
}
