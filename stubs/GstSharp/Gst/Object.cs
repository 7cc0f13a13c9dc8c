// Replaces gstreamer-sharp's Gst.Object: name, parent and the property indexer (values go through
// a GValue of the property's type).
namespace Gst;

public class Object : GLib.Object
{
    public Object(IntPtr raw) : base(raw) { }

    public string Name => GLib.GLibNative.TakeString(GstNative.gst_object_get_name(Handle)) ?? "";

    public Object? Parent => (Object?)GetObject(GstNative.gst_object_get_parent(Handle), true);

    public object? this[string property]
    {
        get => GetProperty(property).Val;
        set => SetProperty(property, value);
    }
}
