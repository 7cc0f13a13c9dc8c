using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NLog;

namespace RalteRex.Gstreamer.Helpers;

/// <summary>
/// Captures GStreamer's debug output, which it would write straight to the native stderr, into a
/// log file (lines naming a .m3u8 playlist also go to the "GstM3u" logger).
/// </summary>
internal static class NativeStderrCapture
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    // Playlist-related lines are also routed to this dedicated logger.
    private static readonly ILogger _m3uLogger = LogManager.GetLogger("GstM3u");

    private static GstNativeMethods.GstLogFunctionNative? _logFunction;
    private static BlockingCollection<string>? _queue;
    private static Thread? _writerThread;
    
    public static void Install(string logFilePath)
    {
        // Large buffer: writer lag during a burst is absorbed, and entries that do not
        // fit are dropped so memory stays bounded.
        _queue = new BlockingCollection<string>(boundedCapacity: 200_000);
        Directory.CreateDirectory(Path.GetDirectoryName(logFilePath)!);

        var writer = new StreamWriter(logFilePath, append: false, Encoding.UTF8)
        {
            AutoFlush = false
        };

        _writerThread = new Thread(() => WriterLoop(writer)) { Name = "Gstreamer log writer", IsBackground = true };
        _writerThread.Start();

        // Removes the log function registered with null user data before adding this one.
        GstNativeMethods.gst_debug_remove_log_function_by_data(IntPtr.Zero);
    
        _logFunction = LogCallback;
        // The delegate is kept in a static field because native code holds only a function pointer
        // to it.
        GstNativeMethods.gst_debug_add_log_function(_logFunction, 1, IntPtr.Zero);
        _logger.Info("Custom Gstreamer log handler installed -> {0}", logFilePath);
    }

    /// <summary>
    /// Removes GStreamer's default debug output to stderr, which gst_init registers after Install
    /// ran, so the capture is the only sink.
    /// </summary>
    public static void DropGstDebugOutput()
    {
        if (NativeLibrary.TryLoad(LinuxLibraryResolver.NativeName("gstreamer-1.0-0.dll"), out var gstreamer) &&
            NativeLibrary.TryGetExport(gstreamer, "gst_debug_log_default", out var defaultLogFunction))
            GstNativeMethods.gst_debug_remove_log_function(defaultLogFunction);
    }

    // Runs on Gstreamer's internal threads - must never throw back into native code.
    private static void LogCallback(IntPtr category, int level, IntPtr file, IntPtr function, int line, IntPtr obj, IntPtr message, IntPtr userData)
    {
        try
        {
            var linePtr = GstNativeMethods.gst_debug_log_get_line(category, level, file, function, line, obj, message);
            if (linePtr == IntPtr.Zero)
                return;

            // The line is allocated by GLib, so it is released with g_free.
            var text = Marshal.PtrToStringUTF8(linePtr) ?? string.Empty;
            GstNativeMethods.g_free(linePtr);

            string entry = $"{DateTime.Now:HH:mm:ss.fff} {text}";
            // Lines logged before Install creates the queue are skipped by the null check.
            _queue?.TryAdd(entry);

            if (text.Contains(".m3u8", StringComparison.OrdinalIgnoreCase))
                _m3uLogger.Info(text.TrimEnd());
        }
        catch
        {
            // A log write failure must never take the pipeline down.
        }
    }

    // Drains the queue to disk on a background thread.
    private static void WriterLoop(StreamWriter writer)
    {
        try
        {
            foreach (var entry in _queue!.GetConsumingEnumerable())
            {
                writer.Write(entry);

                // Flush only once the queue is drained, so a burst costs one flush.
                if (_queue.Count == 0)
                    writer.Flush();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Gstreamer log writer thread terminated");
        }
        finally
        {
            // If the loop ends early because of an exception, this flushes whatever was already
            // written before the file is closed.
            writer.Flush();
            writer.Dispose();
        }
    }
}
