using System;
using GLib;
using Gst;
using NLog;

namespace RalteRex.Gstreamer.Helpers;

// Resolves GLibSharp's lazily initialised unmanaged callback delegates up front,
// before pipelines can trigger the same initialisation from several threads at once.
internal static class GLibCallbackWarmup
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    // Strong references so the delegates exist before the first pipeline runs.
    private static DestroyNotify? _destroyNotify;
    private static DestroyNotify? _sourceProxyDestroyNotify;
    /// <summary>
    /// This flag is not atomic; two concurrent first calls may both run the warm-up, which only
    /// reassigns the same delegates.
    /// </summary>
    private static bool _done;

    public static void Run()
    {
        if (_done)
            return;

        _done = true;
        try
        {
            _destroyNotify = DestroyHelper.NotifyHandler;
            _sourceProxyDestroyNotify = DestroyHelper.SourceProxyNotifyHandler;

            // A first GStreamer object construction warms the remaining lazy paths.
            using var warmupBin = new Bin("glib-callback-warmup");
            // Reading Handle forces the native object to be created; the bin is disposed at the
            // end of the scope.
            _ = warmupBin.Handle;
        }
        catch (Exception e)
        {
            // A failure is logged and never retried, because _done is already set.
            _logger.Error(e, "GLib callback warm-up failed; GLibSharp's lazy callback caches stay racy");
        }
    }
}
