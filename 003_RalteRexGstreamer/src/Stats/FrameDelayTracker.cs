using System.Diagnostics;

namespace RalteRex.Gstreamer.Stats;

/// <summary>Measured in application time only (<see cref="Stopwatch"/>), so a source clock that is out of step with
/// the PC's can't leak into the figure.</summary>
/// <param name="TotalMs">Packet arrival → frame displayed, in milliseconds.</param>
/// <param name="JitterBufferMs">Packet arrival → <see cref="FrameDelayTracker.PacketOut"/>, in milliseconds.</param>
public readonly record struct InAppDelay(double TotalMs, double JitterBufferMs);

/// <summary>Tracks per-frame wall-clock delay: stamp rtp-ts on packet arrival, look it up again by PTS on
/// <c>out</c>, and close the loop on actual display (<see cref="FrameDisplayed"/>). Frames that never get displayed
/// leak their stamps; capacity caps bound that growth.</summary>
public sealed class FrameDelayTracker
{
    /// <summary>
    /// Caps both stamp maps; the oldest insertion is evicted first, so stamps for frames that never
    /// display can't grow without bound.
    /// </summary>
    private const int MaxEntries = 2048;

    /// <summary>The delay is a median over a trailing window of recent frames rather than a lifetime figure, so it
    /// shows how fast the stream is now.</summary>
    private const int WindowSize = 25;

    /// <summary>
    /// Mirrors the three-second staleness window that Latest applies.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(3);

    private readonly object _lock = new();
    private readonly Dictionary<uint, long> _arrivalByRtpTs = new();
    private readonly Queue<uint> _arrivalOrder = new();
    private readonly Dictionary<ulong, (long Ticks, double JbMs)> _byPts = new();
    private readonly Queue<ulong> _ptsOrder = new();
    private readonly Queue<(double TotalMs, double JitterBufferMs)> _window = new();

    private long _lastUpdate;
    private InAppDelay? _latest;

    /// <summary>First arrival stamp per RTP-ts wins; a repeated RTP-ts keeps its original stamp.</summary>
    public void PacketIn(uint rtpTs)
    {
        long now = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            // A frame usually spans several packets sharing one RTP timestamp; keeping the first
            // stamp measures from the frame's first packet.
            if (_arrivalByRtpTs.ContainsKey(rtpTs))
            {
                return;
            }

            _arrivalByRtpTs[rtpTs] = now;
            _arrivalOrder.Enqueue(rtpTs);
            // The queue and the dictionary always hold the same keys, so dequeuing and removing
            // keeps both in step.
            while (_arrivalOrder.Count > MaxEntries)
            {
                _arrivalByRtpTs.Remove(_arrivalOrder.Dequeue());
            }
        }
    }

    /// <summary>Pairs rtp-ts with pts; stamps are kept in PTS-insertion order and cleared on
    /// <see cref="FrameDisplayed"/>. <c>GST_CLOCK_TIME_NONE</c>, already-paired PTS and unmatched rtp-ts are silently
    /// ignored.</summary>
    public void PacketOut(uint rtpTs, ulong pts)
    {
        // ulong.MaxValue is GST_CLOCK_TIME_NONE, meaning no PTS, so there is no key to match on
        // display.
        if (pts == ulong.MaxValue)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            // The first pairing for a PTS wins; an RTP-ts already evicted or never seen yields no
            // stamp.
            if (_byPts.ContainsKey(pts) || !_arrivalByRtpTs.TryGetValue(rtpTs, out long arrival))
            {
                return;
            }

            double jb = Stopwatch.GetElapsedTime(arrival, now).TotalMilliseconds;
            _byPts[pts] = (arrival, jb);
            _ptsOrder.Enqueue(pts);
            while (_ptsOrder.Count > MaxEntries)
            {
                _byPts.Remove(_ptsOrder.Dequeue());
            }
        }
    }

    /// <summary>Publishes a window-median delay once a real frame has been drawn; stamps whose frame never resolves
    /// stay in the bounded stamp dictionaries.</summary>
    public void FrameDisplayed(ulong pts)
    {
        long now = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            // Removing on display means each PTS contributes at most once to the window.
            if (!_byPts.Remove(pts, out (long Arrival, double JbMs) stamp))
            {
                return;
            }

            double total = Stopwatch.GetElapsedTime(stamp.Arrival, now).TotalMilliseconds;
            _window.Enqueue((total, stamp.JbMs));
            while (_window.Count > WindowSize)
            {
                _window.Dequeue();
            }

            double[] totals = [.. _window.Select(w => w.TotalMs).Order()];
            double[] jitters = [.. _window.Select(w => w.JitterBufferMs).Order()];
            // The upper-middle element serves as the median for even counts; with 4 samples it is
            // index 2.
            _latest = new InAppDelay(totals[totals.Length / 2], jitters[jitters.Length / 2]);
            _lastUpdate = now;
        }
    }

    /// <summary>Median values over <see cref="WindowSize"/> recent frames; null until one frame has completed the path,
    /// or when the last one is older than <see cref="StaleAfter"/> — a figure frozen through a pause or an outage
    /// would read as a live delay it isn't.</summary>
    public InAppDelay? Latest
    {
        get
        {
            lock (_lock)
            {
                // Staleness is checked at read time, so a stalled stream reads null without
                // anything having to clear _latest.
                return _latest is null || Stopwatch.GetElapsedTime(_lastUpdate) >= StaleAfter ? null : _latest;
            }
        }
    }
}
