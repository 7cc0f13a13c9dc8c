/*
 * Builds one output branch off a video tee and delivers its frames to subscribers. The branch
 * requests a tee source pad, then links a queue and an optional scale, convert or download stage
 * ending in an appsink through the playback's LinkFromPad. A pad probe on that tee pad drops
 * frames while the consumer is busy or when they arrive faster than MinFrameInterval. The same
 * probe tracks caps changes so the size filter follows the source size. The appsink sample and
 * preroll callbacks wrap each sample in a GstreamerFrame, report stats and raise FrameReceived.
 * For live playbacks they also apply a shared reconnect ts-offset once per generation and re-arm
 * it after sink starvation.
 */
using System.Drawing;
using Gst;
using Gst.App;
using RalteRex.Common.Helpers;
using RalteRex.Common.Models;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Stats;

namespace RalteRex.Gstreamer.Playbacks;

internal sealed class GstVideoBranch : IVideoBranch, IAsyncDisposable
{
    public event EventHandler<GstNewSampleArgs>? FrameReceived;

    private readonly GstPlaybackBase _playback;
    private readonly GstStreamEventSource _events;
    private readonly IGstreamerBackend _backend;
    private readonly Element _videoTee;
    private readonly bool _isFlipped;
    private readonly int _branchId;
    private readonly string _format;
    private readonly string _memory;
    private readonly string _purpose;
    private LinkedElements? _elements;
    private bool _isDisposed;
    private bool _displaySampleInfo = false;
    private DateTime _lastLog = DateTime.MinValue;
    private Pad? _teePad;
    private AppSink? _appSink;
    private readonly BranchStats _stats;
    /// <summary>
    /// Null until an offset has been applied; compared with the playback's
    /// ReconnectTsOffsetGeneration so a new generation is applied again, and also required before
    /// starvation can re-arm.
    /// </summary>
    private long? _appliedTsOffsetGeneration;
    /// <summary>
    /// Last offset written to the appsink, in nanoseconds; only read back for the re-align log
    /// message.
    /// </summary>
    private long _currentTsOffsetNs;

    // A starved sink triggers a ts re-align; the cooldown keeps repeated stalls from causing a restart storm.
    private static readonly TimeSpan SinkStarvationGap = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MinTsRearmInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// MinValue means no sample has arrived yet, so the first sample is never treated as ending a
    /// starvation.
    /// </summary>
    private DateTime _lastSampleTime = DateTime.MinValue;
    private DateTime _lastTsRearmTime = DateTime.MinValue;
    /// <summary>
    /// Keeps the suppression warning to one message per cooldown window; cleared when a re-align
    /// actually runs.
    /// </summary>
    private bool _tsRearmSuppressionLogged;

    // Re-aligning only applies to live playbacks; unspecified and USB playbacks are left as they are.
    private bool ReconnectTsAlignEnabled => _playback.PlaybackType != PlaybackType.Unknown
                                            && _playback.PlaybackType != PlaybackType.Usb;

    // Floor applied to the measured offset where bursts are expected.
    private static readonly TimeSpan MinLiveBurstTsOffset = TimeSpan.FromSeconds(8);

    // Upper bound for the applied ts-offset.
    private static readonly TimeSpan MaxTsOffset = TimeSpan.FromSeconds(15);

    // Only M3U playbacks get the burst floor.
    private bool BurstFloorApplies => _playback.PlaybackType == PlaybackType.M3U;

    /// <summary>
    /// Floor first, then zero, then cap. For M3U a measured 3 s becomes 8 s and a measured 20 s
    /// becomes 15 s. For other types a negative value becomes 0.
    /// </summary>
    private TimeSpan ApplyBurstFloor(TimeSpan offset)
    {
        if (BurstFloorApplies && offset < MinLiveBurstTsOffset)
            offset = MinLiveBurstTsOffset;
        if (offset < TimeSpan.Zero)
            offset = TimeSpan.Zero;
        return offset < MaxTsOffset ? offset : MaxTsOffset;
    }

    // Output dims: the size filter is updated whenever the source caps change.
    private Element? _sizeFilter;
    /// <summary>
    /// Zero means no probe is installed, which is the case for full-size pass-through branches;
    /// DisposeAsync checks it before removing.
    /// </summary>
    private ulong _teeProbeId;
    /// <summary>
    /// Guards _sourceSize, _outputSize and the caps swap between the streaming thread (probe) and
    /// callers of RefreshOutputSize.
    /// </summary>
    private readonly object _sizeLock = new();
    /// <summary>
    /// Starts true so the first buffer through the probe reads the source size.
    /// </summary>
    private volatile bool _sourceSizeDirty = true;
    private Size _outputSize;
    private Size _sourceSize;
    /// <summary>
    /// ulong.MaxValue equals GstClockTimeNone, so no reference PTS exists yet.
    /// </summary>
    private ulong _lastPassedPts = ulong.MaxValue;
    /// <summary>
    /// Starts true so the first buffer after start, a segment or a flush passes even while the
    /// consumer is busy.
    /// </summary>
    private bool _passNextBuffer = true;
    // 0 = pass-through; GstClockTime nanoseconds, read in pad-probe.
    private long _minFrameIntervalNs;
    /// <summary>
    /// Written by the consumer thread and read per buffer on the streaming thread, hence volatile.
    /// </summary>
    private volatile bool _isConsumerBusy;

    // The branch queue holds at most this many buffers.
    const int MaxBranchQueueBuffers = 4;
    /// <summary>
    /// All bits set, the GStreamer value for an unknown clock time.
    /// </summary>
    const ulong GstClockTimeNone = unchecked(0ul - 1);
    private Func<Size, Size>? _outputSizeSelector;

    public GstVideoBranch(GstPlaybackBase playback, Size size, GstStreamEventSource events,
        IGstreamerBackend backend, Element videoTee, bool isFlipped,
        int branchId, string format, string memory, string purpose)
    {
        _playback = playback;
        _purpose = VideoBranchPurpose.Sanitize(purpose);
        Size = size;
        _events = events;
        _backend = backend;
        _videoTee = videoTee;
        _isFlipped = isFlipped;
        _branchId = branchId;
        _format = format;
        _memory = memory;
        // The stats entry is flagged as full-size when no target size was given.
        _stats = playback.Stats.RegisterBranch(branchId, size == Size.Empty);
        LiveObjectCounters.Created(nameof(GstVideoBranch));
        // Elements are requested and linked during construction, so the appsink callbacks can run
        // as soon as the pipeline flows.
        CreateGstreamerElements();
    }

    public Size Size { get; }
    public bool IsLinked => _elements != null;

    /// <summary>
    /// Example: purpose "preview", id 2, size 640x360 gives "preview-branch-2-640x360"; an empty
    /// size gives "preview-branch-2-full-size". The queue, size filter and sink names are derived
    /// from it.
    /// </summary>
    public string Name => $"{_purpose}-branch-{_branchId}-{(Size != Size.Empty ? $"{Size.Width}x{Size.Height}" : "full-size")}";

    /// <summary>
    /// Reads the appsink's retained last sample (LastSampleEnabled is set) and wraps it in a new
    /// frame with a freshly computed timestamp.
    /// </summary>
    public IVideoFrame? GetLastSample()
    {
        if (_appSink?.LastSample is { } sample)
            return new GstreamerFrame(sample, GetSampleTimestamp(sample));

        return null;
    }

    /// <summary>
    /// Runs on the streaming thread. The starvation check comes before the offset step, so an
    /// invalidation made here can be picked up by the apply step on the same sample.
    /// </summary>
    internal void OnNewSample(object? o, NewSampleArgs args)
    {
        var sink = (AppSink)o!;
        GstreamerFrame? output = null;
        Sample? sample = null;

        try
        {
            sample = sink.PullSample();

            RearmTsAlignOnStarvation();
            ApplyReconnectTsOffsetOnce(sample);
            LogSampleInfo(sample, false);
            ReportDisplayedForDelay(sample);

            var time = GetSampleTimestamp(sample);

            output = NotifyNewSample(sample, time);
        }
        finally
        {
            // Runs even if a handler throws; a null output means the frame was never built, so the
            // raw sample is released instead.
            ReleaseUnclaimed(output, sample);
        }
    }

    // When a live sink starved after a ts-offset was applied, the shared offset is invalidated so it is
    // measured again; a cooldown limits how often this happens.
    private void RearmTsAlignOnStarvation()
    {
        var now = DateTime.Now;
        var previous = _lastSampleTime;
        _lastSampleTime = now;

        // _lastSampleTime is updated before this early return, so the gap is tracked even when
        // re-aligning is disabled.
        if (!ReconnectTsAlignEnabled || !_appliedTsOffsetGeneration.HasValue || previous == DateTime.MinValue)
            return;

        // Example: previous sample at 10:00:00 and this one at 10:00:04 gives 4 s, which meets the
        // 3 s gap. If a re-align ran 10 s earlier, the 30 s cooldown suppresses it.
        var starvedFor = now - previous;
        if (starvedFor < SinkStarvationGap)
            return;

        if (_lastTsRearmTime != DateTime.MinValue && now - _lastTsRearmTime < MinTsRearmInterval)
        {
            if (!_tsRearmSuppressionLogged)
            {
                _tsRearmSuppressionLogged = true;
                _events.Warning("Sink starved {0:g} on {1}, but a ts re-align ran {2:g} ago - not re-aligning",
                    starvedFor, Name, now - _lastTsRearmTime);
            }

            return;
        }

        _lastTsRearmTime = now;
        _tsRearmSuppressionLogged = false;

        // The generation this branch applied is passed along with the invalidation.
        _playback.InvalidateSharedReconnectTsOffset(_appliedTsOffsetGeneration.Value);
        _events.Info("Sink starved {0:g} on {1}; re-aligning ts-offset (was {2:g})",
            starvedFor, Name, TimeSpan.FromTicks(_currentTsOffsetNs / 100));
    }

    // Applies the shared reconnect ts-offset once per generation, measured from the sample's running time.
    private void ApplyReconnectTsOffsetOnce(Sample sample)
    {
        // A null applied generation never equals the playback's, so the first eligible sample
        // applies an offset.
        if (!ReconnectTsAlignEnabled || _appSink == null || _appliedTsOffsetGeneration == _playback.ReconnectTsOffsetGeneration)
            return;

        using var buffer = sample.Buffer;
        // A PTS with no running time in the segment returns before the generation is recorded, so
        // the next sample retries.
        var runningTime = sample.Segment.ToRunningTime(Format.Time, buffer.Pts).ToTimeSpan();
        if (runningTime is not { } elapsed)
            return;

        // The playback measures the shared offset from this running time, bounded by MaxTsOffset,
        // and returns the generation it belongs to.
        var offsetNs = _playback.GetSharedReconnectTsOffsetNs(elapsed, MaxTsOffset, out var generation);
        _appliedTsOffsetGeneration = generation;

        var floored = ApplyBurstFloor(TimeSpan.FromTicks(offsetNs / 100));
        // Example: a measured 2,500,000,000 ns is 2.5 s; on M3U the floor lifts it to 8 s, so
        // 8,000,000,000 ns is written to TsOffset.
        var appliedNs = (long)floored.TotalNanoseconds;

        _currentTsOffsetNs = appliedNs;
        _appSink.TsOffset = appliedNs;
        _events.Info("Live ts-align ({0}, gen {4}): measured {1:g}, applied {2:g} (burst floor {3:g})",
            Name, TimeSpan.FromTicks(offsetNs / 100), TimeSpan.FromTicks(appliedNs / 100),
            MinLiveBurstTsOffset, generation);
    }

    // Reports the displayed PTS to the frame-delay tracker.
    private void ReportDisplayedForDelay(Sample sample)
    {
        // Delay tracking is optional; without a tracker nothing is reported.
        var tracker = _playback.FrameDelay;
        if (tracker == null)
            return;

        using var buffer = sample.Buffer;
        tracker.FrameDisplayed(buffer.Pts);
    }

    /// <summary>
    /// Preroll skips ts-align and delay reporting and marks the frame as preroll.
    /// </summary>
    internal void OnNewPreroll(object? o, NewPrerollArgs args)
    {
        var sink = (AppSink)o!;
        GstreamerFrame? output = null;
        Sample? sample = null;

        try
        {
            sample = sink.PullPreroll();
            _events.Info("Preroll frame received, branch: {0}", Name);

            LogSampleInfo(sample, true);
            var time = GetSampleTimestamp(sample);

            output = NotifyNewSample(sample, time, true);
        }
        finally
        {
            ReleaseUnclaimed(output, sample);
        }
    }

    /// <summary>
    /// Ownership rule: a built frame is disposed only when it reports ShouldDispose; otherwise a
    /// handler has kept it. Without a frame, the sample itself is disposed.
    /// </summary>
    private static void ReleaseUnclaimed(GstreamerFrame? frame, Sample? sample)
    {
        if (frame != null)
        {
            if (frame.ShouldDispose)
                frame.Dispose();
            return;
        }

        sample?.Dispose();
    }

    /// <summary>
    /// Stats and the delivered count are updated before handlers run. The frame is returned so the
    /// caller can decide whether to release it.
    /// </summary>
    internal GstreamerFrame NotifyNewSample(Sample sample, DateTime? timestamp, bool isPreroll = false)
    {
        var output = new GstreamerFrame(sample, timestamp, isPreroll);

        _stats.ReportFrame(output);
        _playback.ReportFrameDelivered();

        FrameReceived?.Invoke(this, new GstNewSampleArgs(output));
        return output;
    }

    private void LogSampleInfo(Sample sample, bool isPreroll)
    {
        // _displaySampleInfo starts false and nothing here sets it, so this logging stays off
        // unless that changes.
        if (!_displaySampleInfo) return;

        // Throttled to at most one message every half second.
        if (DateTime.Now - _lastLog <= TimeSpan.FromSeconds(0.5))
            return;

        _lastLog = DateTime.Now;
        using var buffer = sample.Buffer;

        var runningTime = sample.Segment.ToRunningTime(Format.Time, buffer.Pts).ToTimeSpan();
        if (runningTime is not { } time)
            return;

        // Converted to anonymous type for better formatting
        var output = new
        {
            Pipeline = _playback.Pipeline.Name,
            RunningTime = time,
            IsPreroll = isPreroll,
            PresentationTimestamp = buffer.Pts.ToTimeSpan(),
        };

        _events.Info("New sample received: {0}", output);
    }

    /// <summary>
    /// Wall-clock estimate equal to PlayingStartTime plus the buffer's running time, e.g. a start
    /// of 12:00:00 and a running time of 5.2 s gives 12:00:05.2. Returns null when the PTS has no
    /// running time.
    /// </summary>
    internal DateTime? GetSampleTimestamp(Sample sample)
    {
        var segment = sample.Segment;
        using var buffer = sample.Buffer;
        var pts = buffer.Pts;
        var runningTimeMs = segment.ToRunningTime(Format.Time, pts).ToTimeSpan();
        if (runningTimeMs is not { } runningTime)
            return null;

        var playingStartTimestamp = _playback.PlayingStartTime;
        return playingStartTimestamp + runningTime;
    }

    // Builds queue -> scale/convert (+ size filter) or convert -> download -> appsink from a tee request pad.
    private void CreateGstreamerElements()
    {
        var template = _videoTee.GetPadTemplate("src_%u");
        _teePad = _videoTee.RequestPad(template);

        // A full-size, unflipped NV12 branch in D3D11 memory needs no converter; it also gets no
        // probe, so frame gating does not apply to it.
        var skipConvert = _memory == "memory:D3D11Memory" && _format == "NV12"
                          && Size == Size.Empty && !_isFlipped;

        List<ElementDefinitionBase> videoList =
        [
            PipelineHelpers.GstQueue2(Name + "-queue", MaxBranchQueueBuffers, _playback.BranchQueueDuration)
        ];

        if (Size != Size.Empty)
        {
            // The initial output size equals the requested size, so ApplyOutputSize skips the caps
            // swap if the selector keeps it.
            _outputSize = Size;

            videoList =
            [
                ..videoList,
                .._backend.CreateScaledConvert(_isFlipped),
                PipelineHelpers.New("capsfilter", SizeFilterName, Gst.Caps.FromString(BuildSizeCaps(Size)))
            ];
        }
        else if (!skipConvert)
        {
            videoList =
            [
                ..videoList,
                _backend.CreateConvert(_isFlipped),
            ];
        }

        // Non-D3D11 sinks need the frames downloaded to system memory; a backend whose convert
        // output is already in system memory has no download step.
        if (_memory != "memory:D3D11Memory" && _backend.ConvertedMemoryFeature != null)
        {
            videoList =
            [
                ..videoList,
                _backend.CreateDownload()
            ];
        }

        // The appsink comes last; each event is added together with its unsubscribe action.
        videoList =
        [
            ..videoList,
            new ElementFactoryDefinition<AppSink>(CreateAppSink)
                .AddEvent(s => s.NewSample += OnNewSample, s => s.NewSample -= OnNewSample)
                .AddEvent(s => s.NewPreroll += OnNewPreroll, s => s.NewPreroll -= OnNewPreroll),
        ];
        _elements = _playback.LinkFromPad(_teePad, videoList.ToArray());

        if (Size != Size.Empty)
        {
            // Looked up by name after linking; only scaled branches have it, and a null filter
            // turns output-size refresh into a no-op.
            _sizeFilter = _playback.FindNullable(SizeFilterName);
        }

        if (!skipConvert)
        {
            _teeProbeId = _teePad.AddProbe(PadProbeType.Buffer | PadProbeType.EventDownstream | PadProbeType.EventFlush,
                TeePadProbe);
        }
    }

    private string SizeFilterName => Name + "-size";

    private string BuildSizeCaps(Size size)
    {
        // The backend's converted memory feature is written out so the caps negotiate on that memory.
        var memory = _backend.ConvertedMemoryFeature;
        // Example: memory "memory:D3D11Memory", format NV12 and 640x360 give
        // "video/x-raw(memory:D3D11Memory),format=NV12,width=640,height=360".
        var features = string.IsNullOrEmpty(memory) ? "" : $"({memory})";
        return $"video/x-raw{features},format={_format},width={size.Width},height={size.Height}";
    }

    /// <summary>
    /// Minimum gap between delivered buffers (PTS domain).
    /// </summary>
    public TimeSpan MinFrameInterval
    {
        // Interlocked because the probe reads this value on the streaming thread.
        get => TimeSpan.FromTicks(Interlocked.Read(in _minFrameIntervalNs) / 100);
        // Zero or negative stores 0, which disables the gap check; 100 ms is stored as 100,000,000
        // ns.
        set => Interlocked.Exchange(ref _minFrameIntervalNs,
            value <= TimeSpan.Zero ? 0L : (long)value.TotalNanoseconds);
    }

    /// <summary>
    /// While true the pad-probe drops buffers after the first one. The probe reads this per buffer,
    /// so the consumer just toggles it around its work.
    /// </summary>
    public bool IsConsumerBusy
    {
        get => _isConsumerBusy;
        set => _isConsumerBusy = value;
    }

    /// <summary>
    /// Picks the output size from the source size; applied on every source-size change and when assigned.
    /// </summary>
    public Func<Size, Size>? OutputSizeSelector
    {
        get => _outputSizeSelector;
        set
        {
            _outputSizeSelector = value;
            // Assigning a selector applies it immediately if the source size is already known.
            RefreshOutputSize();
        }
    }

    /// <summary>
    /// Does nothing without a selector, without a size filter, after disposal or before the source
    /// size is known. A selector exception is logged and the current size is kept.
    /// </summary>
    public void RefreshOutputSize()
    {
        var select = _outputSizeSelector;
        if (select == null || _sizeFilter == null || _isDisposed)
            return;

        Size source;
        lock (_sizeLock)
            source = _sourceSize;
        if (source.IsEmpty)
            return;

        Size proposed;
        try
        {
            proposed = select(source);
        }
        catch (Exception ex)
        {
            _events.Warning("Output size selector failed on {0}: {1}", Name, ex.Message);
            return;
        }

        ApplyOutputSize(SanitizeOutputSize(proposed, source));
    }

    // Each dim is clamped into [2, source] first, so a zero dim never reaches the caps, then rounded down to even.
    private static Size SanitizeOutputSize(Size target, Size source)
    {
        // Example: target 641x0 with source 1920x1080 clamps to 641x2, then even rounding gives
        // 640x2.
        var width = Math.Clamp(target.Width, 2, source.Width);
        var height = Math.Clamp(target.Height, 2, source.Height);
        return new Size(width & ~1, height & ~1);
    }

    // Identical sizes skip the caps swap to avoid a needless re-negotiation.
    private void ApplyOutputSize(Size size)
    {
        // The caps assignment sits inside the lock so concurrent refreshes apply in order.
        lock (_sizeLock)
        {
            if (size == _outputSize || _sizeFilter == null || _isDisposed)
                return;

            var previous = _outputSize;
            _outputSize = size;
            // Replacing the capsfilter caps makes the scaler renegotiate to the new size.
            _sizeFilter["caps"] = Caps.FromString(BuildSizeCaps(size));
            _events.Info("Branch {0} output size {1}x{2} -> {3}x{4} (source {5}x{6})",
                Name, previous.Width, previous.Height, size.Width, size.Height, _sourceSize.Width, _sourceSize.Height);
        }
    }

    // Caps events mark the source size dirty; segment and flush-stop re-open the gate. Buffers are dropped
    // while the consumer is busy or when they arrive faster than MinFrameInterval.
    private PadProbeReturn TeePadProbe(Pad pad, PadProbeInfo info)
    {
        // After disposal every buffer and event passes untouched.
        if (_isDisposed)
            return PadProbeReturn.Ok;

        if ((info.Type & (PadProbeType.EventDownstream | PadProbeType.EventFlush)) != 0)
        {
            using var ev = info.Event;
            switch (ev?.Type)
            {
                case EventType.Caps:
                    _sourceSizeDirty = true;
                    break;
                case EventType.Segment:
                case EventType.FlushStop:
                    // A new segment or flush resets gating, so the next buffer always passes and
                    // becomes the interval reference.
                    _passNextBuffer = true;
                    _lastPassedPts = GstClockTimeNone;
                    break;
            }
            return PadProbeReturn.Ok;
        }

        // The source size is read lazily on the next buffer rather than inside the caps event.
        if (_sourceSizeDirty)
        {
            _sourceSizeDirty = false;
            UpdateSourceSize();
        }

        using var buffer = info.Buffer;
        if (buffer is null)
            return PadProbeReturn.Ok;

        var pts = buffer.Pts;

        if (_passNextBuffer)
        {
            _passNextBuffer = false;
            _lastPassedPts = pts;
            return PadProbeReturn.Ok;
        }

        // Drop frames while the consumer still has the previous one.
        if (_isConsumerBusy)
            return PadProbeReturn.Drop;

        var intervalNs = Interlocked.Read(in _minFrameIntervalNs);
        // Example: with a 100 ms interval and a last passed PTS of 1.000 s, a buffer at 1.040 s is
        // dropped and one at 1.120 s passes and becomes the reference. Unknown or backward PTS
        // values pass.
        if (intervalNs > 0 && pts != GstClockTimeNone && _lastPassedPts != GstClockTimeNone
            && pts >= _lastPassedPts && pts - _lastPassedPts < (ulong)intervalNs)
            return PadProbeReturn.Drop;

        _lastPassedPts = pts;
        return PadProbeReturn.Ok;
    }

    // Reads the source size from the current caps on the tee's sink pad.
    private void UpdateSourceSize()
    {
        if (_sizeFilter == null)
            return;

        try
        {
            // The tee's sink pad carries the source caps, before any scaling in this branch.
            using var sourcePad = _videoTee.GetStaticPad("sink");
            using var caps = sourcePad?.CurrentCaps;
            if (caps == null || caps.Size == 0)
                return;

            var structure = caps[0];
            structure.GetInt("width", out var width);
            structure.GetInt("height", out var height);

            // Non-positive dimensions leave the previous source size in place.
            if (width <= 0 || height <= 0)
                return;

            lock (_sizeLock)
            {
                _sourceSize = new Size(width, height);
            }

            // Called after releasing the lock; RefreshOutputSize reads the source size under the
            // lock again.
            RefreshOutputSize();
        }
        catch (Exception ex)
        {
            _events.Warning("Failed to read source size for {0}: {1}", Name, ex.Message);
        }
    }

    // The memory feature is written into the sink caps.
    private AppSink CreateAppSink()
    {
        var memoryCaps = string.IsNullOrEmpty(_memory) ? "" : $"({_memory})";
        var caps = $"video/x-raw{memoryCaps},format={_format}";
        var appSinkPtr = GstNativeMethods.gst_element_factory_make("appsink", Name + "-sink");
        if (appSinkPtr == IntPtr.Zero)
            throw new InvalidOperationException("Failed to create appsink '" + Name + "-sink'");

        // Drop with MaxBuffers 1 keeps only the newest sample. Qos is off and MaxLateness -1 stops
        // the sink from discarding late buffers. Sync follows the playback.
        _appSink = new AppSink(appSinkPtr)
        {
            Drop = true,
            MaxBuffers = 1,
            Qos = false,
            Caps = Caps.FromString(caps),
            EmitSignals = true,
            LastSampleEnabled = true,
            Sync = _playback.SyncSinkToClock,
            MaxLateness = -1
        };

        if (_playback.SinkProcessingDeadline is { } deadline)
            _appSink.ProcessingDeadline = (ulong)deadline.TotalNanoseconds;

        return _appSink;
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
            return;

        LiveObjectCounters.Disposed(nameof(GstVideoBranch));
        _playback.Stats.RemoveBranch(_branchId);

        // Without linked elements there is nothing to tear down beyond the stats entry.
        if (_elements == null)
            return;

        // If the tee or its pad is already gone, the tee-side cleanup is skipped.
        if (_teePad != null && _videoTee.Handle != IntPtr.Zero && _teePad.Handle != IntPtr.Zero)
        {
            // The probe is removed before the pad is released, so it cannot fire on a released
            // pad.
            if (_teeProbeId != 0)
            {
                _teePad.RemoveProbe(_teeProbeId);
                _teeProbeId = 0;
            }

            _videoTee.ReleaseRequestPad(_teePad);
        }
        else if (_teePad != null)
        {
            _events.Debug("Branch {0}: tee already gone, skipping ReleaseRequestPad", Name);
        }

        // Elements are disposed through the playback, and only then is the branch marked disposed.
        await _playback.DisposeElementGroup(_elements);
        _isDisposed = true;
    }
}
