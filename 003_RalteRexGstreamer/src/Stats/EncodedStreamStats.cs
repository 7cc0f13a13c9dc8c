using System.Diagnostics;

namespace RalteRex.Gstreamer.Stats;

/// <summary>Stats for the stream as it arrives, before decoding — byte rate plus the keyframe interval.</summary>
public sealed class EncodedStreamStats
{
    /// <summary>Window the bitrate is averaged over. Long enough to smooth out GOP bursts, short enough to stay
    /// responsive.</summary>
    private static readonly TimeSpan BitrateWindow = TimeSpan.FromSeconds(5);

    private readonly object _lock = new();
    private readonly Queue<(long Ticks, long Bytes)> _window = new();
    private long _windowBytes;
    private long _framesSinceKeyframe = -1;
    private ulong? _lastKeyframePtsNs;
    private long _lastKeyframeTicks;
    private TimeSpan? _keyframeInterval;
    private long? _keyframeIntervalFrames;

    public void Record(long bytes, bool isKeyframe, ulong? ptsNs)
    {
        long now = Stopwatch.GetTimestamp();

        lock (_lock)
        {
            _window.Enqueue((now, bytes));
            _windowBytes += bytes;
            // Entries older than five seconds of Stopwatch ticks fall out of the window; at a
            // Stopwatch frequency of 10,000,000 that cutoff is now minus 50,000,000 ticks.
            long cutoff = now - (long)(BitrateWindow.TotalSeconds * Stopwatch.Frequency);
            while (_window.Count > 0 && _window.Peek().Ticks < cutoff)
            {
                _windowBytes -= _window.Dequeue().Bytes;
            }

            // Stays at -1 until the first keyframe, so frames before it are never counted into a
            // GOP length.
            if (_framesSinceKeyframe >= 0)
            {
                _framesSinceKeyframe++;
            }

            if (!isKeyframe)
            {
                return;
            }

            // Only true from the second keyframe on, since the first one sets the counter to 0
            // without publishing an interval.
            if (_framesSinceKeyframe > 0)
            {
                _keyframeIntervalFrames = _framesSinceKeyframe;
                // Source timestamps win when both are present and moving forward; PTS is in
                // nanoseconds and a TimeSpan tick is 100 ns, so 2,000,000,000 ns becomes
                // 20,000,000 ticks, two seconds.
                _keyframeInterval = ptsNs is ulong pts && _lastKeyframePtsNs is ulong last && pts > last
                    ? TimeSpan.FromTicks((long)((pts - last) / 100))
                    : Stopwatch.GetElapsedTime(_lastKeyframeTicks, now);
            }
            // A keyframe counts as frame zero of the next GOP, so a keyframe every 30 frames gives
            // a frames interval of 30.
            _framesSinceKeyframe = 0;
            _lastKeyframePtsNs = ptsNs;
            _lastKeyframeTicks = now;
        }
    }

    /// <summary>Bits per second averaged over the trailing window, in kilobits; null until there's a spanned window to
    /// measure.</summary>
    public double? BitrateKbps
    {
        get
        {
            lock (_lock)
            {
                // One entry spans no time, so a rate can't be derived from it.
                if (_window.Count < 2)
                {
                    return null;
                }
                TimeSpan span = Stopwatch.GetElapsedTime(_window.Peek().Ticks, Stopwatch.GetTimestamp());
                // A sliver of a window amplifies one packet's bytes into an absurd rate; null reads better.
                return span < TimeSpan.FromSeconds(1) ? null : _windowBytes * 8.0 / 1000 / span.TotalSeconds;
            }
        }
    }

    /// <summary>Time since the previous keyframe; null until a second one has been seen. The source's own timestamps
    /// when they advance against that keyframe, else arrival time.</summary>
    public TimeSpan? KeyframeInterval
    {
        get { lock (_lock) return _keyframeInterval; }
    }

    /// <summary>Frames between the two most recent keyframes — the GOP length in frames, null until a second keyframe
    /// has been seen.</summary>
    public long? KeyframeIntervalFrames
    {
        get { lock (_lock) return _keyframeIntervalFrames; }
    }
}
