// Replaces gstreamer-sharp's GLib.MainLoop: a loop over GLib's default main context, which
// delivers bus signal watches.
namespace GLib;

public class MainLoop
{
    private readonly IntPtr _handle = GLibNative.g_main_loop_new(IntPtr.Zero, false);

    public void Run() => GLibNative.g_main_loop_run(_handle);
}
