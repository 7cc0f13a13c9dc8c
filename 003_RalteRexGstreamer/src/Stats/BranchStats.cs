using RalteRex.Common.Models;

namespace RalteRex.Gstreamer.Stats;

/// <summary>Per-branch (sink) frame accounting plugged into <see cref="PlaybackStats"/>. Each branch tracks its own
/// FPS, so a slower sink can't hide behind a faster one. A branch that carries the stream resolution also feeds the
/// raw video info of its frames to the <see cref="PlaybackStats"/>.</summary>
internal sealed class BranchStats(PlaybackStats playbackStats, bool carriesStreamResolution)
{
    private readonly FrameRateCounter _frameRate = new();

    public double? Fps => _frameRate.Fps;

    public double? FpsShortWindow => _frameRate.FpsShortWindow;

    /// <summary>True for a branch whose raw video info defines the stream's resolution (see
    /// <see cref="PlaybackStats"/>).</summary>
    public bool CarriesStreamResolution => carriesStreamResolution;

    public void ReportFrame(IVideoFrame frame)
    {
        // Counted before the resolution capture, so a failure while reading the frame's video info
        // never drops this frame from the rate.
        _frameRate.ReportFrame();

        // Only resolution-carrying branches feed the stream description; other sinks count frames
        // but never touch resolution or nominal rate.
        if (carriesStreamResolution)
        {
            playbackStats.CaptureRawVideoInfo(frame);
        }
    }
}
