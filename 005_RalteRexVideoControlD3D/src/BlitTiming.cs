namespace RalteRex.VideoControl.D3D;

using System;
using System.Diagnostics;
using Avalonia;
using NLog;

/// <summary>
/// Times the UI-thread work of the D3D11 blit path: frame-lock wait, BeginDraw, the video renderer
/// (including the DXVA device-lock wait) and Present, and logs frames that exceed a threshold plus a
/// periodic aggregate. Static so it can be shared by every video control.
/// </summary>
internal static class BlitTiming
{
    /// <summary>Log a line for every frame whose whole blit exceeds this.</summary>
    private static readonly TimeSpan SlowBlitThreshold = TimeSpan.FromMilliseconds(50);

    /// <summary>How often the aggregate line is written.</summary>
    private static readonly TimeSpan SummaryInterval = TimeSpan.FromMinutes(1);

    /// <summary>Cap on slow-frame lines in one interval, so a stalled display doesn't flood the log.</summary>
    private const int MaxSlowLinesPerInterval = 20;

    /// <summary>
    /// A fixed logger name instead of the class name, so these lines can be routed or silenced on
    /// their own in the NLog configuration.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger("VideoBlitTiming");

    /// <summary>
    /// Interval totals in Stopwatch ticks, all reset together after each summary. The fields have
    /// no locking, so Record must always be called from the same thread.
    /// </summary>
    private static long _count;
    private static long _total;
    private static long _max;
    private static long _frameLock;
    private static long _beginDraw;
    private static long _lockWait;
    private static long _locked;
    private static long _present;
    private static int _slowCount;
    private static int _slowLogged;
    private static long _intervalStart = Stopwatch.GetTimestamp();

    /// <summary>
    /// Records one blit; durations are Stopwatch ticks. <paramref name="deviceLockWait"/> and
    /// <paramref name="deviceLockHeld"/> are the DXVA lock manager's, measured inside
    /// <c>D3D11VideoInteropRenderer.RenderFrame</c>.
    /// </summary>
    public static void Record(string camera, PixelSize tile, long frameLock, long beginDraw,
        long deviceLockWait, long deviceLockHeld, long render, long present, long total)
    {
        _count++;
        _total += total;
        _max = Math.Max(_max, total);
        _frameLock += frameLock;
        _beginDraw += beginDraw;
        _lockWait += deviceLockWait;
        _locked += deviceLockHeld;
        _present += present;

        // Converts ticks to a TimeSpan. The test is strict: at a Frequency of 10,000,000, 500,000
        // ticks is exactly 50 ms and does not count as slow.
        if (Stopwatch.GetElapsedTime(0, total) > SlowBlitThreshold)
        {
            _slowCount++;
            // Post-increment, so slow frames 0 to 19 of an interval are logged. _slowCount still
            // counts every slow frame for the summary.
            if (_slowLogged++ < MaxSlowLinesPerInterval)
            {
                // "other render" is render time minus the device-lock wait and hold. For example,
                // 30 - 12 - 10 gives 8 ms.
                _logger.Warn("({0}) Slow video blit: {1:F0} ms (frameLock {2:F1}, beginDraw {3:F1}, lockWait {4:F1}, " +
                    "locked {5:F1}, other render {6:F1}, present {7:F1}) tile {8}x{9}", camera, Ms(total),
                    Ms(frameLock), Ms(beginDraw), Ms(deviceLockWait), Ms(deviceLockHeld),
                    Ms(render - deviceLockWait - deviceLockHeld), Ms(present),
                    tile.Width, tile.Height);
            }
        }

        // The summary is only written from a Record call. With no frames the interval keeps
        // growing, and elapsed spans the whole gap.
        var now = Stopwatch.GetTimestamp();
        var elapsed = Stopwatch.GetElapsedTime(_intervalStart, now);
        if (elapsed < SummaryInterval)
        {
            return;
        }

        // The percentage is UI-thread blit time over wall time. For example, 6,000 ms in 60 s
        // gives 10%.
        _logger.Info("Video blit time over {0:F0} s: {1} blits, {2:F0} ms on the UI thread ({3:F1}%), max {4:F0} ms, " +
            "{5} over {6:F0} ms - frameLock {7:F0}, beginDraw {8:F0}, lockWait {9:F0}, locked {10:F0}, " +
            "present {11:F0} ms",
            elapsed.TotalSeconds, _count, Ms(_total), Ms(_total) / elapsed.TotalMilliseconds * 100, Ms(_max),
            _slowCount, SlowBlitThreshold.TotalMilliseconds,
            Ms(_frameLock), Ms(_beginDraw), Ms(_lockWait), Ms(_locked), Ms(_present));

        // Uses the same timestamp as elapsed, so consecutive intervals neither overlap nor leave a
        // gap.
        _intervalStart = now;
        _count = _total = _max = _frameLock = _beginDraw = _lockWait = _locked = _present = 0;
        _slowCount = 0;
        _slowLogged = 0;
    }

    /// <summary>
    /// Example: at a Frequency of 10,000,000, 250,000 ticks gives 25.0 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
