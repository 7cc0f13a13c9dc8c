using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NLog;

namespace RalteRex.Gstreamer.Helpers;

internal static class GLibLogBridge
{
    /// <summary>
    /// Flag bits share the level integer with the level bits, so every test below masks the bits it
    /// needs.
    /// </summary>
    private const int FlagRecursion = 1 << 0;
    private const int FlagFatal     = 1 << 1;

    // GLogLevelFlags bits.
    private const int LevelError    = 1 << 2;  // G_LOG_LEVEL_ERROR
    private const int LevelCritical = 1 << 3;  // G_LOG_LEVEL_CRITICAL
    private const int LevelWarning  = 1 << 4;  // G_LOG_LEVEL_WARNING
    private const int LevelMessage  = 1 << 5;  // G_LOG_LEVEL_MESSAGE
    private const int LevelInfo     = 1 << 6;  // suppressed
    private const int LevelDebug    = 1 << 7;  // suppressed

    // Registered with GLib as a raw function pointer, so it is held in a static
    // field to prevent GC collection.
    private static GLogFuncNative? _handler;

    // GLib critical messages say nothing about where in managed code they happened.
    // The first few occurrences of each message get a stack trace appended; past
    // that the trace would only repeat identical information.
    private const int StackTracesPerMessage = 3;

    private static readonly ILogger _logger = LogManager.GetLogger("GLib");
    private static readonly ConcurrentDictionary<string, int> _stackTracesTaken = new();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GLogFuncNative(
        IntPtr logDomain, int logLevel, IntPtr message, IntPtr userData);

    [DllImport("glib-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr g_log_set_default_handler(
        GLogFuncNative logFunc, IntPtr userData);

    /// <summary>
    /// Returns the managed stack for the first few occurrences of a message, null afterwards.
    /// </summary>
    private static string? CaptureStack(string message)
    {
        // The count keeps rising after the limit, so each distinct message text holds one
        // dictionary entry for the life of the process.
        return _stackTracesTaken.AddOrUpdate(message, 1, (_, n) => n + 1) > StackTracesPerMessage
            ? null
            : Environment.StackTrace;
    }

    public static void Install()
    {
        _handler = LogCallback;
        // Replaces GLib's default handler process-wide; the previous handler returned here is not
        // kept.
        g_log_set_default_handler(_handler, IntPtr.Zero);
        _logger.Info("GLib log bridge installed (g_error/g_critical/g_warning -> NLog)");
    }

    // Set for the call of LogCallback that is currently on the stack, so a target
    // that logs from its own write path does not recurse into this handler.
    [ThreadStatic]
    private static bool _inCallback;

    private static void LogCallback(
        IntPtr logDomain, int logLevel, IntPtr message, IntPtr userData)
    {
        try
        {
            if (_inCallback)
                return;
            // Set before the level filter, so the finally block always clears it, including on the
            // early return for debug and info.
            _inCallback = true;

            // Debug and info levels are suppressed; bail early before touching the strings.
            if ((logLevel & (LevelDebug | LevelInfo)) != 0)
                return;

            var domain = Marshal.PtrToStringUTF8(logDomain) ?? "GLib";
            var text = Marshal.PtrToStringUTF8(message) ?? "(null)";

            // Errors and fatal messages end the process, so they are logged as Fatal and flushed.
            if ((logLevel & (FlagFatal | LevelError)) != 0)
            {
                // GLib sets this bit when a message was logged while handling another one.
                var recursion = (logLevel & FlagRecursion) != 0 ? " [recursed]" : "";
                _logger.Fatal("GLib FATAL{0} [{1}]: {2}\nmanaged stack at the time:\n{3}",
                    recursion, domain, text, Environment.StackTrace);
                // GLib aborts after a fatal message returns, so the flush is the last chance to
                // persist it.
                NLog.LogManager.Flush(TimeSpan.FromSeconds(2));
            }
            else if ((logLevel & LevelCritical) != 0)
            {
                var stack = CaptureStack(text);
                if (stack == null)
                    _logger.Error("GLib CRITICAL [{0}]: {1}", domain, text);
                else
                    _logger.Error("GLib CRITICAL [{0}]: {1}\nmanaged stack at the time:\n{2}", domain, text, stack);
            }
            else if ((logLevel & LevelWarning) != 0)
                _logger.Warn("GLib WARNING [{0}]: {1}", domain, text);
            else if ((logLevel & LevelMessage) != 0)
                _logger.Info("GLib [{0}]: {1}", domain, text);
        }
        catch
        {
            // A log handler must never throw back into GLib.
        }
        finally
        {
            _inCallback = false;
        }
    }
}
