// Replaces gstreamer-sharp's GLib.GException: a GError turned into an exception (the GError is
// freed).
using System.Runtime.InteropServices;

namespace GLib;

public class GException : Exception
{
    // GError { GQuark domain; gint code; gchar *message; }
    public GException(IntPtr error)
        : base(error == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error, 8)))
    {
        if (error != IntPtr.Zero)
            GLibNative.g_error_free(error);
    }
}
