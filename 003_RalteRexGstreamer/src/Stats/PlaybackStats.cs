using System.Collections.Concurrent;
using System.Drawing;
using RalteRex.Common.Models;
using RalteRex.Gstreamer.Helpers;

namespace RalteRex.Gstreamer.Stats;

/// <summary>Playback statistics: per-sink frame rates, stream description and encoded-stream figures.
/// <list type="bullet">
/// <item><description>Each video sink registers a <see cref="BranchStats"/>; <see cref="MeasuredFps"/> and
/// <see cref="MeasuredFpsShortWindow"/> report the fastest branch, <see cref="StreamFpsShortWindow"/> the branches
/// that carry the stream resolution.</description></item>
/// <item><description><see cref="Encoded"/> exposes byte rate and keyframe interval of the encoded stream.</description></item>
/// <item><description>Resolution and nominal rate are read, rate-limited, from the frames of the branches that carry
/// the stream resolution.</description></item>
/// </list></summary>
public sealed class PlaybackStats
{
    /// <summary>Byte rate and keyframe interval of the encoded stream.</summary>
    public EncodedStreamStats Encoded { get; } = new();
    private readonly GstStreamEventSource _eventSource;
    private long _lastRawVideoInfoTicks;
    /// <summary>
    /// Limits resolution and nominal-rate reads, and so calibration samples, to one per five
    /// seconds across all branches.
    /// </summary>
    private static readonly TimeSpan RawVideoInfoInterval = TimeSpan.FromSeconds(5);
    private readonly ConcurrentDictionary<int, BranchStats> _branches = new();

    private StreamInfo _streamInfo = new();

    private readonly List<double> _rateSamples = [];
    private readonly object _calibrationLock = new();
    private bool _rateCalibrated;

    public PlaybackStats(GstStreamEventSource eventSource)
    {
        _eventSource = eventSource;
    }

    /// <summary>Declared stream facts (codec, decoder, nominal rate, stream resolution), refreshed while the pipeline
    /// builds and as the stream reports itself.</summary>
    public StreamInfo StreamInfo => Volatile.Read(in _streamInfo);

    /// <summary>The fastest branch's measured rate over the short window.</summary>
    public double? MeasuredFpsShortWindow
    {
        get
        {
            double? best = null;
            foreach (var stats in _branches.Values)
            {
                double? fps = stats.FpsShortWindow;
                // Picks the highest rate, so a stalled sink can't drag the figure down while
                // another still draws.
                if (fps is double f && (best is null || f > best))
                {
                    best = f;
                }
            }
            return best;
        }
    }

    /// <summary>The short-window rate of the branches that carry the stream resolution. Null until such a branch has
    /// been measured; 0 once such branches exist but none has a reading.</summary>
    public double? StreamFpsShortWindow
    {
        get
        {
            double? slowest = null;
            bool any = false;
            foreach (var stats in _branches.Values)
            {
                if (!stats.CarriesStreamResolution)
                {
                    continue;
                }
                any = true;
                double? fps = stats.FpsShortWindow;
                // Despite the variable name, this keeps the highest rate among resolution-carrying
                // branches.
                if (fps is double f && (slowest is null || f > slowest))
                {
                    slowest = f;
                }
            }
            // Zero, not null, once such a branch exists, so a stream whose branches stopped
            // drawing reads as stopped rather than unmeasured.
            return slowest ?? (any ? 0 : null);
        }
    }

    /// <summary>The fastest branch's measured rate over the trailing window.</summary>
    public double? MeasuredFps
    {
        get
        {
            double? best = null;
            foreach (var stats in _branches.Values)
            {
                double? fps = stats.Fps;
                if (fps is double f && (best is null || f > best))
                {
                    best = f;
                }
            }
            return best;
        }
    }

    /// <summary>Applies a change to the stream description under a compare-and-swap loop, so concurrent writers
    /// cannot lose each other's update.</summary>
    /// <param name="update">Maps the latest known stream description to the replacement; return the argument unchanged to skip the write.</param>
    public void UpdateStreamInfo(Func<StreamInfo, StreamInfo> update)
    {
        StreamInfo observed, proposed;
        do
        {
            observed = Volatile.Read(in _streamInfo);
            proposed = update(observed);
        }
        // Reference comparison first: an unchanged description needs no write.
        while (!ReferenceEquals(proposed, observed) && Interlocked.CompareExchange(ref _streamInfo, proposed, observed) != observed);
    }

    internal BranchStats RegisterBranch(int branchId, bool carriesStreamResolution)
    {
        // GetOrAdd keeps the first registration; a second call with the same id and a different
        // resolution flag returns the original branch unchanged.
        return _branches.GetOrAdd(branchId, _ => new BranchStats(this, carriesStreamResolution));
    }

    internal void RemoveBranch(int branchId)
    {
        _branches.TryRemove(branchId, out _);
    }

    internal void CaptureRawVideoInfo(IVideoFrame frame)
    {
        long now = DateTime.UtcNow.Ticks;
        long observed = Interlocked.Read(in _lastRawVideoInfoTicks);
        // Ticks come from DateTime.UtcNow, so a clock set backwards makes the difference negative
        // and blocks captures until it catches up.
        if (now - observed < RawVideoInfoInterval.Ticks)
        {
            return;
        }
        // Compare-exchange, not a read-then-store: only one concurrent caller claims the interval.
        if (Interlocked.CompareExchange(ref _lastRawVideoInfoTicks, now, observed) != observed)
        {
            return;
        }

        try
        {
            Size size = frame.Size;
            double? nominalFps = frame.Fps;
            // Once the rate has been calibrated, the frames' declared rate no longer overrides it.
            UpdateStreamInfo(info => info with
            {
                Resolution = size.IsEmpty ? info.Resolution : size,
                NominalFps = info.DeclaredFps is null ? nominalFps ?? info.NominalFps : info.NominalFps,
            });

            CalibrateNominalFps();
        }
        catch (Exception ex)
        {
            _eventSource.Debug("Failed to read frame caps for stream info: {0}", ex.Message);
        }
    }

    /// <summary>Calibrates the declared rate to the measured one: collects one trailing-window measurement per raw
    /// video info capture and, once <see cref="NominalFpsCalibration.RequiredSamples"/> have been gathered, asks
    /// <see cref="NominalFpsCalibration"/> for a correction. Runs at most once per stream.</summary>
    private void CalibrateNominalFps()
    {
        double? declared = StreamInfo.NominalFps;
        // Never runs before the frames have supplied a positive nominal rate.
        if (_rateCalibrated || declared is not (double d and > 0))
        {
            return;
        }

        double? measured = MeasuredFps;
        if (measured is not (double m and > 0))
        {
            return;
        }

        double[] samples;
        lock (_calibrationLock)
        {
            _rateSamples.Add(m);
            if (_rateSamples.Count < NominalFpsCalibration.RequiredSamples)
            {
                return;
            }
            // Set under the lock as the third sample arrives, so only one caller ever evaluates
            // the correction, even when TryCorrect then declines.
            _rateCalibrated = true;
            samples = [.. _rateSamples];
        }

        double? corrected = NominalFpsCalibration.TryCorrect(d, samples);
        if (corrected is not double c)
        {
            return;
        }

        // Keeps the original declaration in DeclaredFps, which also tells later captures to stop
        // overwriting NominalFps.
        UpdateStreamInfo(info => info with { NominalFps = c, DeclaredFps = d });
        _eventSource.Warning(
            "Stream declares {0:0.##} fps but has delivered {1:0.0} fps since it connected; treating {2:0.##} fps as the real rate.",
            d, samples.Average(), c);
    }

    /// <summary>Records the video decoder element and, when the codec isn't known yet, the codec guessed from the
    /// decoder's name. Elements whose factory klass isn't a video decoder are ignored.</summary>
    public void CaptureDecoderInfo(Gst.Element element)
    {
        try
        {
            Gst.ElementFactory? factory = element?.Factory;
            string klass = factory?.GetMetadata("klass") ?? string.Empty;
            // Matches on the factory's klass metadata so parsers, depayloaders and sinks passing
            // through here are ignored.
            if (!klass.Contains("Decoder/Video", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string decoder = factory!.Name;
            UpdateStreamInfo(info => info with
            {
                Decoder = decoder,
                Codec = info.Codec ?? GuessCodecFromDecoderName(decoder),
            });
        }
        catch (Exception ex)
        {
            _eventSource.Debug("Failed to read decoder info: {0}", ex.Message);
        }
    }

    /// <summary>The codec token in the element name. Deliberately small vocabulary — an unrecognised decoder leaves
    /// <see cref="StreamInfo.Codec"/> empty rather than guessing wrong.</summary>
    private static string? GuessCodecFromDecoderName(string decoderName)
    {
        // Order matters: "mjpeg" comes before "jpeg", so a name containing mjpeg reports MJPEG.
        foreach (string codec in new[] { "h264", "h265", "av1", "vp9", "vp8", "mpeg2", "mjpeg", "jpeg" })
        {
            if (decoderName.Contains(codec, StringComparison.OrdinalIgnoreCase))
            {
                return codec.ToUpperInvariant();
            }
        }
        return null;
    }
}
