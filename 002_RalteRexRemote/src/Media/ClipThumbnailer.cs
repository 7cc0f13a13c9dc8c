/*
 * Produces and caches a JPEG thumbnail for a clip by running a short-lived GStreamer pipeline that
 * decodes, scales and encodes a single snapshot frame. GetAsync returns an existing cached file
 * directly. Otherwise it renders on a thread-pool thread under the gate into a temporary file and
 * moves that into place. Render counts a render as successful only when the pipeline reaches
 * end-of-stream before the timeout.
 */
using System.Runtime.InteropServices;
using RalteRex.Remote.Native;

namespace RalteRex.Remote.Media;

/// Flattens a clip to a 320px-wide JPEG poster next to it (`<clip>.thumb.jpg`), opening on the
/// first frame. Rendered with a throwaway pipeline.
static class ClipThumbnailer
{
    public const int Width = 320;

    static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    /// At most two renders at once; the library calls `GetAsync` in parallel.
    static readonly SemaphoreSlim Gate = new(2, 2);

    /// Bound the bus wait — a decoder whose caps never resolve would otherwise hold `Gate` forever.
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public static string PathFor(string clipPath) => clipPath + ".thumb.jpg";

    public static async Task<byte[]?> GetAsync(string clipPath, CancellationToken ct)
    {
        var thumb = PathFor(clipPath);
        // A cached thumbnail is read without taking the gate.
        if (File.Exists(thumb)) return await File.ReadAllBytesAsync(thumb, ct);
        await Gate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate, because another call for the same clip may have
            // finished rendering while this one waited.
            if (File.Exists(thumb)) return await File.ReadAllBytesAsync(thumb, ct);
            // Rendering goes to a side file so the final name only ever appears once the JPEG is
            // complete.
            var tmp = thumb + ".tmp";
            // A missing or empty output counts as failure even when the pipeline reported
            // end-of-stream.
            if (!await Task.Run(() => Render(clipPath, tmp), ct) || !File.Exists(tmp) || new FileInfo(tmp).Length == 0)
            {
                File.Delete(tmp);
                return null;
            }
            File.Move(tmp, thumb, overwrite: true);
            return await File.ReadAllBytesAsync(thumb, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    static bool Render(string clipPath, string outPath)
    {
        // Parsed with empty locations; the named src and sink elements get their paths afterwards
        // through SetString.
        IntPtr pipe = WebRtcNative.gst_parse_launch(
            $"filesrc name=src ! decodebin ! videoconvert ! videoscale ! video/x-raw,width={Width},pixel-aspect-ratio=1/1 ! " +
            "jpegenc snapshot=true quality=80 ! filesink name=sink", out var err);
        if (err != IntPtr.Zero)
        {
            Log.Warn("[Remote] Thumbnail pipeline failed: {0}", WebRtcNative.TakeGError(err));
            // A parse error can still return a partial pipeline, which is released here.
            if (pipe != IntPtr.Zero) WebRtcNative.gst_object_unref(pipe);
            return false;
        }
        var bus = WebRtcNative.gst_element_get_bus(pipe);
        try
        {
            SetString(pipe, "src", "location", clipPath);
            SetString(pipe, "sink", "location", outPath);
            WebRtcNative.gst_element_set_state(pipe, WebRtcNative.GST_STATE_PLAYING);
            // The wait is given in nanoseconds: 15 s is 150,000,000 ticks of 100 ns, times 100
            // gives 15,000,000,000 ns. Only error and end-of-stream messages end the wait.
            var msg = WebRtcNative.gst_bus_timed_pop_filtered(bus, (ulong)(Timeout.Ticks * 100),
                WebRtcNative.GST_MESSAGE_ERROR | WebRtcNative.GST_MESSAGE_EOS);
            if (msg == IntPtr.Zero) { Log.Warn("[Remote] Thumbnail of {0}: timed out", Path.GetFileName(clipPath)); return false; }
            bool ok = Marshal.ReadInt32(msg, 64) == WebRtcNative.GST_MESSAGE_EOS;
            if (!ok)
            {
                WebRtcNative.gst_message_parse_error(msg, out var gerr, out var dbg);
                WebRtcNative.TakeString(dbg);
                Log.Info("[Remote] Thumbnail of {0}: {1}", Path.GetFileName(clipPath), WebRtcNative.TakeGError(gerr));
            }
            WebRtcNative.gst_mini_object_unref(msg);
            return ok;
        }
        finally
        {
            // The pipeline is moved to the NULL state before the last references are dropped, even
            // after a timeout or error.
            WebRtcNative.gst_element_set_state(pipe, WebRtcNative.GST_STATE_NULL);
            WebRtcNative.gst_object_unref(bus);
            WebRtcNative.gst_object_unref(pipe);
        }
    }

    static void SetString(IntPtr bin, string element, string property, string value)
    {
        // Looks up the child element by name, sets one string property on it, then releases the
        // reference the lookup returned.
        var e = WebRtcNative.gst_bin_get_by_name(bin, element);
        WebRtcNative.g_object_set_string(e, property, value, IntPtr.Zero);
        WebRtcNative.gst_object_unref(e);
    }
}
