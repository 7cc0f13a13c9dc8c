// Replaces gstreamer-sharp's GLib.SignalArgs: a signal's arguments (after the emitting instance)
// and the value the handler returns to the signal.
namespace GLib;

public class SignalArgs : EventArgs
{
    public object?[] Args { get; set; } = [];

    public object? RetVal { get; set; }
}
