// Replaces gstreamer-sharp's Gst.ElementFactory.
using System.Runtime.InteropServices;
using static Gst.GstNative;

namespace Gst;

/// <summary>
/// Derives straight from Object in this stub, while gstreamer-sharp's ElementFactory derives from
/// PluginFeature.
/// </summary>
public class ElementFactory : Object
{
    public ElementFactory(IntPtr raw) : base(raw) { }

    public static ElementFactory? Find(string name) => (ElementFactory?)GetObject(gst_element_factory_find(name), true);

    public static Element? Make(string factoryName, string? name) => (Element?)GetObject(gst_element_factory_make(factoryName, name), true);

    public static Element? Make(string factoryName) => Make(factoryName, null);

    public string? GetMetadata(string key) => Marshal.PtrToStringUTF8(gst_element_factory_get_metadata(Handle, key));
}
