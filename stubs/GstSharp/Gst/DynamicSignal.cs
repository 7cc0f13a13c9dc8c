// Replaces gstreamer-sharp's Gst.DynamicSignal / SignalHandler: connects a handler to any signal by
// name; the handler's RetVal becomes the signal's return value.
namespace Gst;

public delegate void SignalHandler(object o, GLib.SignalArgs args);

public static class DynamicSignal
{
    private static readonly Dictionary<(IntPtr, string, Delegate), ulong> s_connected = new();

    public static void Connect(GLib.Object o, string name, SignalHandler handler)
    {
        var id = GLib.SignalClosure.Connect(o.Handle, name, args =>
        {
            var signalArgs = new GLib.SignalArgs { Args = args };
            handler(o, signalArgs);
            return signalArgs.RetVal;
        });
        lock (s_connected)
            s_connected[(o.Handle, name, handler)] = id;
    }

    public static void Disconnect(GLib.Object o, string name, Delegate handler)
    {
        ulong id;
        lock (s_connected)
            if (!s_connected.Remove((o.Handle, name, handler), out id))
                return;
        GLib.GLibNative.g_signal_handler_disconnect(o.Handle, id);
    }
}
