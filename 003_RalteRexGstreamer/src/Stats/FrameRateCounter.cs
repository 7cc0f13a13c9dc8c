namespace RalteRex.Gstreamer.Stats;

/// <summary>Rolling frame-arrival rate.</summary>
internal sealed class FrameRateCounter
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);

    /// <summary>The short window <see cref="FpsShortWindow"/> tracks.</summary>
    private static readonly TimeSpan ShortWindow = TimeSpan.FromSeconds(1);

    private readonly object _lock = new();
    private readonly Queue<DateTime> _frameTimes = new();

    public void ReportFrame()
    {
        // Wall-clock UTC time, so a system clock change can briefly skew the window.
        DateTime now = DateTime.UtcNow;
        lock (_lock)
        {
            _frameTimes.Enqueue(now);
            Trim(now);
        }
    }

    /// <summary>Frames per second over the trailing window, or null when there isn't enough data to calculate. Null is not
    /// zero — 0 fps is a calculated reading (frames stopped arriving); null just means not calculated yet.</summary>
    public double? Fps
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            lock (_lock)
            {
                Trim(now);
                if (_frameTimes.Count < 2)
                {
                    return null;
                }
                TimeSpan elapsed = now - _frameTimes.Peek();
                // Count over the time since the oldest frame; 30 frames whose oldest arrived 1.5 s
                // ago give 20 fps.
                return elapsed > TimeSpan.Zero ? _frameTimes.Count / elapsed.TotalSeconds : null;
            }
        }
    }

    /// <summary>Frames per second over the trailing <see cref="ShortWindow">second</see> alone, so it answers "how
    /// fast is it right now". The <see cref="Fps">trailing-three-second</see> rate bleeds off slowly after a stall;
    /// over the last second, 0 means frames genuinely stopped.</summary>
    public double? FpsShortWindow
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            lock (_lock)
            {
                Trim(now);
                DateTime cutoff = now - ShortWindow;
                int recent = 0;
                foreach (DateTime frameTime in _frameTimes)
                {
                    if (frameTime >= cutoff)
                    {
                        recent++;
                    }
                }
                // Zero when frames stop arriving, unlike Fps; 12 frames in the last second give 12
                // fps.
                return recent / ShortWindow.TotalSeconds;
            }
        }
    }

    private void Trim(DateTime now)
    {
        // Only frames older than three seconds are dropped; both readers trim first, so an idle
        // stream empties out without new frames.
        while (_frameTimes.TryPeek(out DateTime oldest) && now - oldest > Window)
        {
            _frameTimes.Dequeue();
        }
    }
}
