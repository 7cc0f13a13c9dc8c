// Replaces gstreamer-sharp's GLib.LogLevelFlags (GLogLevelFlags).
namespace GLib;

[Flags]
public enum LogLevelFlags
{
    Error = 1 << 2,
    Warning = 1 << 4,
    Info = 1 << 6,
    Debug = 1 << 7,
}
