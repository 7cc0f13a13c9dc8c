// Replaces gstreamer-sharp's GLib.DestroyHelper / DestroyNotify: the native destroy notify that
// frees the GCHandle of a managed callback handed to native code (pad probes).
using System.Runtime.InteropServices;

namespace GLib;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void DestroyNotify(IntPtr data);

public static class DestroyHelper
{
    public static DestroyNotify NotifyHandler { get; } = data => GCHandle.FromIntPtr(data).Free();

    // Source proxies (callback data handed to native sources) are freed the same way.
    public static DestroyNotify SourceProxyNotifyHandler => NotifyHandler;
}
