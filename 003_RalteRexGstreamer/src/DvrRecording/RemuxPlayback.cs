/*
 * Re-encodes a list of MPEG-TS segments into one MP4 clip, cutting an optional head offset and
 * length. Start builds splitmuxsrc feeding mp4mux and filesink, answers the splitmuxsrc
 * format-location signal with the segment list, and pauses the pipeline; the pad-added handler
 * then builds a decode and re-encode branch for each video or audio pad and attaches pad probes.
 * After the first async-done a flushing seek is issued and the pipeline plays; the resulting
 * flush-stop arms the probes, which drop data before the start offset and past the clip end, both
 * measured from one composition start PTS shared by the video and audio branches. EOS logs gap and
 * length telemetry and resolves Completed, while a pipeline error faults it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Gst;
using RalteRex.Common;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Playbacks;
using NLog;

namespace RalteRex.Gstreamer.DvrRecording;

public class RemuxPlayback : GstPlaybackBase
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Resolved by OnEos and faulted by OnError; both use TrySet, so whichever comes first decides
    /// the outcome and later calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource _completionSource = new TaskCompletionSource();

    /// <summary>
    /// Kept in a field so the managed delegate stays reachable for as long as the native signal can
    /// call it.
    /// </summary>
    private GstNativeMethods.FormatLocationDelegate? _formatLocationDelegate;
    /// <summary>
    /// Handler id and element handle are kept so OnDisposing can disconnect the format-location
    /// handler; zero means no handler is connected.
    /// </summary>
    private ulong _formatLocationHandlerId;
    private nint _srcHandle;

    private readonly List<string> _inputTs;
    private readonly string _targetMp4;
    private readonly TimeSpan _startTime;
    private readonly TimeSpan? _duration;

    private bool _asyncDoneHandled;
    private bool _headTrimmed;
    /// <summary>
    /// Set on flush-stop and read by the probes on the vq and decoder pads, which run on different
    /// streaming threads; until it is set, video buffers pass untouched.
    /// </summary>
    private volatile bool _trimArmed;
    private bool _audioHeadTrimmed;
    private volatile bool _audioTrimArmed;
    private int _droppedHeadAudioBuffers;
    /// <summary>
    /// Both PTS anchors use GstClockTimeNone as "not yet known" and are reset on every flush-stop.
    /// </summary>
    private ulong _firstFramePts = GstClockTimeNone;
    private ulong _compositionStartPts = GstClockTimeNone;
    private int _droppedHeadFrames;

    // Timeline-gap telemetry: the largest PTS hole on the input (splitmuxsrc) and on
    // the encoded output. If the output hole is smaller than the input one, the
    // re-encode swallowed the gap instead of preserving it.
    private ulong _inPrevPts = GstClockTimeNone;
    private ulong _outPrevPts = GstClockTimeNone;
    private ulong _outFirstPts = GstClockTimeNone;
    private ulong _inMaxGapNs;
    private ulong _outMaxGapNs;
    private int _outFrames;

    /// <summary>
    /// Stays null until the video head trim keeps its first frame; afterwards it holds that frame's
    /// distance from the anchor PTS, which can exceed the requested start by up to a frame.
    /// </summary>
    public TimeSpan? ActualHeadOffset { get; private set; }

    /// <summary>
    /// All bits set, the same value GStreamer uses for GST_CLOCK_TIME_NONE, so PTS values read from
    /// buffers compare against it directly.
    /// </summary>
    private const ulong GstClockTimeNone = ulong.MaxValue;

    /// <summary>
    /// Starts at zero with no length limit, so every frame of every segment is kept.
    /// </summary>
    public RemuxPlayback(List<string> inputTs, string targetMp4)
        : this(inputTs, targetMp4, TimeSpan.Zero) {}

    public override PlaybackType PlaybackType => PlaybackType.Unknown;

    public Task Completed => _completionSource.Task;

    public RemuxPlayback(
        List<string> inputTs,
        string targetMp4,
        TimeSpan? startTime = null,
        TimeSpan? duration = null)
        : base("remux_pipeline", new SoftwareBackend(), new GstStreamEventSource(), new NullVideoViewProvider())
    {
        // A null duration fails this lifted comparison and is allowed, meaning no end cut; a start
        // time that is null or negative is clamped to zero.
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));

        _inputTs = inputTs;
        _targetMp4 = targetMp4;
        _startTime = startTime > TimeSpan.Zero ? startTime.Value : TimeSpan.Zero;
        _duration = duration;

        _eventSource.OnEos += OnEos;
        _eventSource.OnError += OnError;
        _eventSource.OnAsyncDone += OnAsyncDone;
        _eventSource.OnLog += OnLog;
    }

    private void OnAsyncDone(object? sender, EventArgs e)
    {
        // The flushing seek below makes the pipeline preroll again, which raises async-done again;
        // without this flag every preroll would trigger another seek.
        if (_asyncDoneHandled) return;
        _asyncDoneHandled = true;

        const long startNs = 0;

        // The seek always goes to 0 with no stop position; the cutting is done by the probes, and
        // this seek exists so that its flush-stop arms them.
        var seekOk = Pipeline!.Seek(
            1.0,
            Format.Time,
            SeekFlags.Flush,
            SeekType.Set,
            startNs,
            SeekType.None,
            0);

        if (seekOk)
            _eventSource.Info("Seek successful: start={0} ns, clip end={1} ns", startNs, ClipEndNs);
        else
            _eventSource.Error("Seek failed: start={0} ns", startNs);

        Pipeline.SetState(State.Playing);
    }

    public override async Task Start()
    {
        // splitmuxsrc exposes its pads only at runtime, so here it is created alone, and the rest
        // of the pipeline is added in OnPadAddedToElement.
        var source = Link([PipelineHelpers.New("splitmuxsrc", "src")])
            ?? throw new InvalidOperationException("Failed to create splitmuxsrc element.");

        Link(
        [
            PipelineHelpers.New("mp4mux", "mux", new { faststart = true }),
            PipelineHelpers.New("filesink", "sink", new { location = _targetMp4 })
        ]);

        // The handler must be connected before the state change below, because splitmuxsrc
        // requests its file list when it starts.
        _srcHandle = source.Linked[0].Handle;
        _formatLocationDelegate = OnFormatLocation;
        _formatLocationHandlerId = GstNativeMethods.g_signal_connect_data(
            _srcHandle,
            "format-location",
            _formatLocationDelegate,
            IntPtr.Zero,
            IntPtr.Zero,
            0);

        _events = new GstEvents(_eventSource, Pipeline!, this);
        // Pausing prerolls the pipeline; the async-done that follows drives OnAsyncDone.
        await _pipeline!.SetStateAsync(_eventSource, State.Paused);
    }

    /// <summary>
    /// Builds a NULL-terminated C string array for splitmuxsrc, using GLib allocators so the
    /// element can release it with GLib; for 3 segments that is 4 pointer slots, with the last one
    /// zero.
    /// </summary>
    private IntPtr OnFormatLocation(IntPtr splitmuxsrc, IntPtr userData)
    {
        var count = _inputTs.Count;
        var ptrArray = GstNativeMethods.g_malloc((nuint)((count + 1) * IntPtr.Size));
        for (var i = 0; i < count; i++)
            Marshal.WriteIntPtr(ptrArray, i * IntPtr.Size, GstNativeMethods.g_strdup(_inputTs[i]));

        // Must be NULL-terminated
        Marshal.WriteIntPtr(ptrArray, count * IntPtr.Size, IntPtr.Zero);

        return ptrArray;
    }

    protected override void OnPadAddedToElement(Element element, PadAddedArgs padAddedArgs)
    {
        // Pads from any element other than splitmuxsrc are ignored here.
        if (element.Name != "src")
        {
            return;
        }

        var padName = padAddedArgs.NewPad.Name;
        if (padName.StartsWith("video"))
        {
            // The first segment's caps identify the codec for h264/h265 .ts streams
            using (var caps = padAddedArgs.NewPad.CurrentCaps ?? padAddedArgs.NewPad.Caps)
            {
                // A first caps structure whose name contains "h265" selects the HEVC parser and
                // decoder; missing or empty caps fall back to H.264.
                var isHevc = caps is not null && caps.Size > 0 && caps[0].Name.Contains("h265");
                var parse = isHevc ? "h265parse" : "h264parse";
                var decoder = isHevc ? "avdec_h265" : "avdec_h264";

                // Both input codecs are re-encoded to H.264 with a keyframe interval of 10, which
                // is why the output parser is always h264parse.
                var encoder = CreateEncoder("encoder", keyframeInterval: 10);

                Link(
                [
                    PipelineHelpers.New("queue", "vq"),
                    PipelineHelpers.New(parse, new { isLive = true }),
                    PipelineHelpers.New(decoder, "video-decoder", new { discardCorruptedFrames = false }),

                    // Force a regular frame cadence before encoding.
                    PipelineHelpers.New("videorate", new { drop = true, stripAlignmentThreshold = true }),
                    PipelineHelpers.New("videoconvert"),
                    encoder,
                    PipelineHelpers.New("h264parse", "video-out-parse"),
                    PipelineHelpers.New("h264timestamper", "video-timestamper"),
                    PipelineHelpers.Get("mux")
                ]);

                // Head trimming is done on decoded frames at the decoder output, so dropping them
                // cannot break references between compressed frames.
                using (var decoderSrcPad = Find("video-decoder")!.GetStaticPad("src")!)
                {
                    decoderSrcPad.AddProbe(PadProbeType.Buffer | PadProbeType.EventFlush, TrimHeadProbe);
                }
                // The vq sink pad sees each compressed buffer before it is decoded, so the
                // composition start is normally fixed before TrimHeadProbe needs it as an anchor.
                using (var vqSinkPad = Find("vq")!.GetStaticPad("sink")!)
                {
                    vqSinkPad.AddProbe(PadProbeType.Buffer | PadProbeType.EventFlush, CompositionStartProbe);
                }
                using (var timestamperSrcPad = Find("video-timestamper")!.GetStaticPad("src")!)
                {
                    // Watches the PTS of the re-encoded stream just before it reaches the muxer,
                    // for the output side of the gap and length telemetry.
                    timestamperSrcPad.AddProbe(PadProbeType.Buffer, MuxInputGapProbe);
                }
                var sinkPad = Find("vq")!.GetStaticPad("sink")!;

                // The source pad is linked only after all probes are in place, so no buffer
                // reaches the branch unobserved.
                LinkPads(padAddedArgs.NewPad, sinkPad);
            }
        }
        else if (padName.StartsWith("audio"))
        {
            var encoder = _encoderFactory.CreateAacEncoder("audio-encoder");

            // The chain ends at audio-out-parse; a second Link call connects it to the mux element
            // created in Start.
            Link([
                PipelineHelpers.New("queue", "aq"),
                PipelineHelpers.New("aacparse"),
                PipelineHelpers.New("avdec_aac"),
                PipelineHelpers.New("audiorate", new { stripAlignmentThreshold = true }),
                PipelineHelpers.New("audioconvert"),
                PipelineHelpers.New("audioresample"),
                encoder,
                PipelineHelpers.New("aacparse", "audio-out-parse")
            ]);
            Link([
                PipelineHelpers.Get("audio-out-parse"),
                PipelineHelpers.Get("mux")
            ]);

            // Trim audio buffers at the clip head so it's positioned correctly
            if (_startTime > TimeSpan.Zero || _duration.HasValue)
            {
                var audioQueue = Find("aq")!;
                using (var aqSinkPad = audioQueue.GetStaticPad("sink")!)
                {
                    aqSinkPad.AddProbe(PadProbeType.Buffer | PadProbeType.EventFlush, TrimAudioHeadProbe);
                }
            }

            var sinkPad = Find("aq")!.GetStaticPad("sink")!;

            LinkPads(padAddedArgs.NewPad, sinkPad);
        }
    }

    /// <summary>
    /// Runs on the vq sink pad, dropping video past the clip end and fixing the composition start
    /// from the first valid PTS seen after arming.
    /// </summary>
    private PadProbeReturn CompositionStartProbe(Pad pad, PadProbeInfo info)
    {
        // The flushing seek ends with flush-stop: restart composition and gap tracking.
        if (info.Type.HasFlag(PadProbeType.EventFlush))
        {
            using var probeEvent = info.Event;
            if (probeEvent is not null && probeEvent.Type == EventType.FlushStop)
            {
                _compositionStartPts = GstClockTimeNone;
                _inMaxGapNs = 0;
                _outMaxGapNs = 0;
                _inPrevPts = GstClockTimeNone;
                _outPrevPts = GstClockTimeNone;
                _outFirstPts = GstClockTimeNone;
                _outFrames = 0;
            }
            return PadProbeReturn.Ok;
        }

        using var buffer = info.Buffer;

        if (buffer is null)
            return PadProbeReturn.Ok;

        // Video past the end is dropped here, before decoding, because TrimHeadProbe stops acting
        // once the head is trimmed.
        if (_trimArmed && IsPastClipEnd(buffer.Pts))
        {
            // Just drop data out of range
            return PadProbeReturn.Drop;
        }

        // Only buffers that are kept count toward the input gap figure.
        TrackInputGap(buffer.Pts);

        if (!_trimArmed || _compositionStartPts != GstClockTimeNone)
            return PadProbeReturn.Ok;

        if (buffer.Pts != GstClockTimeNone)
            _compositionStartPts = buffer.Pts; // frame 0 defines the composition timebase

        return PadProbeReturn.Ok;
    }

    /// <summary>
    /// The end is measured from the composition start. Example: start 4 s and duration 11 s give
    /// 15,000,000,000 ns; without a duration the value is GstClockTimeNone, meaning no end.
    /// </summary>
    private ulong ClipEndNs => _duration.HasValue ? (ulong)(_startTime + _duration.Value).TotalNanoseconds : GstClockTimeNone;

    /// <summary>
    /// Returns false while any of the three values is unknown and for PTS not above the composition
    /// start. Example: composition start 1 s and clip end 15 s mean a PTS of 16 s gives 15 s ≥ 15
    /// s, so the buffer is dropped.
    /// </summary>
    private bool IsPastClipEnd(ulong pts)
    {
        var clipEndNs = ClipEndNs;
        return clipEndNs != GstClockTimeNone
               && pts != GstClockTimeNone
               && _compositionStartPts != GstClockTimeNone
               && pts > _compositionStartPts
               && pts - _compositionStartPts >= clipEndNs;
    }

    /// <summary>
    /// Records the first and last output PTS, the number of frames and the largest forward PTS
    /// step; a step backwards is not counted as a gap but still becomes the new previous PTS.
    /// </summary>
    private PadProbeReturn MuxInputGapProbe(Pad pad, PadProbeInfo info)
    {
        using var buffer = info.Buffer;

        var pts = buffer?.Pts ?? GstClockTimeNone;
        if (pts != GstClockTimeNone)
        {
            if (_outFirstPts == GstClockTimeNone)
                _outFirstPts = pts;
            _outFrames++;

            if (_outPrevPts != GstClockTimeNone && pts > _outPrevPts)
            {
                var gap = pts - _outPrevPts;
                if (gap > _outMaxGapNs)
                    _outMaxGapNs = gap;
            }
            _outPrevPts = pts;
        }

        return PadProbeReturn.Ok;
    }

    /// <summary>
    /// Same measurement for the input side; buffers without a PTS are skipped and do not reset the
    /// previous value.
    /// </summary>
    private void TrackInputGap(ulong pts)
    {
        if (pts == GstClockTimeNone)
            return;

        if (_inPrevPts != GstClockTimeNone && pts > _inPrevPts)
        {
            var gap = pts - _inPrevPts;
            if (gap > _inMaxGapNs)
                _inMaxGapNs = gap;
        }
        _inPrevPts = pts;
    }

    /// <summary>
    /// Drops decoded frames until the requested offset from the anchor is reached, then records
    /// where the clip really starts and passes everything after that.
    /// </summary>
    private PadProbeReturn TrimHeadProbe(Pad pad, PadProbeInfo info)
    {
        // The flushing seek ends with flush-stop: restart the head trim from there.
        if (info.Type.HasFlag(PadProbeType.EventFlush))
        {
            using var probeEvent = info.Event;
            if (probeEvent is not null && probeEvent.Type == EventType.FlushStop)
            {
                _firstFramePts = GstClockTimeNone;
                _compositionStartPts = GstClockTimeNone;
                _headTrimmed = false;
                _droppedHeadFrames = 0;
                _trimArmed = true;
            }

            return PadProbeReturn.Ok;
        }

        if (!_trimArmed)
            return PadProbeReturn.Ok;

        // Subsequent probes are no-ops once the head is trimmed
        if (_headTrimmed)
            return PadProbeReturn.Ok;

        using var buffer = info.Buffer;

        if (buffer is null || buffer.Pts == GstClockTimeNone)
            return PadProbeReturn.Ok;

        // The anchor is fixed once per flush, so all later frames are measured from the same PTS.
        if (_firstFramePts == GstClockTimeNone)
        {
            // Anchor on the composition start; fall back to the first buffer after the seek.
            _firstFramePts = _compositionStartPts != GstClockTimeNone ? _compositionStartPts : buffer.Pts;
        }

        // Example: anchor 2.0 s, start 4 s; the frame at 6.0 s is dropped if it falls a little
        // short, and the frame at 6.033 s gives 4.033 s, which is kept, so 33 ms of overshoot is
        // logged.
        var sincePts = (ulong)(buffer.Pts > _firstFramePts ? buffer.Pts - _firstFramePts : 0);
        if (sincePts < (ulong)_startTime.TotalNanoseconds) // Drop the rest of frames to catch up
        {
            _droppedHeadFrames++;
            return PadProbeReturn.Drop;
        }

        _headTrimmed = true;
        // One tick is 100 ns, so dividing the nanosecond distance by 100 converts it to a
        // TimeSpan.
        ActualHeadOffset = TimeSpan.FromTicks((long)(sincePts / 100));
        _eventSource.Info(
            "Clip head trimmed: asked for {0} ms, kept from {1} ms (overshoot {2} ms), dropped {3} frames",
            (long)_startTime.TotalMilliseconds,
            sincePts / 1_000_000,
            (long)(sincePts / 1_000_000) - (long)_startTime.TotalMilliseconds,
            _droppedHeadFrames);
        return PadProbeReturn.Ok;
    }

    /// <summary>
    /// Mirrors the video head trim for audio, and also drops audio past the clip end, because the
    /// audio branch has no separate end probe.
    /// </summary>
    private PadProbeReturn TrimAudioHeadProbe(Pad pad, PadProbeInfo info)
    {
        if (info.Type.HasFlag(PadProbeType.EventFlush))
        {
            using var evt = info.Event;
            if (evt is not null && evt.Type == EventType.FlushStop)
            {
                _audioHeadTrimmed = false;
                _droppedHeadAudioBuffers = 0;
                _audioTrimArmed = true;
            }
            return PadProbeReturn.Ok;
        }

        if (!_audioTrimArmed)
            return PadProbeReturn.Ok;

        using var buffer = info.Buffer;

        // Once trimmed, only drop buffers past the clip end
        if (_audioHeadTrimmed)
        {
            return buffer is not null && IsPastClipEnd(buffer.Pts)
                ? PadProbeReturn.Drop
                : PadProbeReturn.Ok;
        }

        if (buffer is null || buffer.Pts == GstClockTimeNone)
            return PadProbeReturn.Ok;

        // Audio is measured against the same composition start as video, so both streams are cut
        // at the same offset. After the seek each stream runs on its own thread and audio may come
        // first; its first buffer then starts the composition rather than being dropped unmeasured.
        if (_compositionStartPts == GstClockTimeNone)
            _compositionStartPts = buffer.Pts;

        var sincePts = (ulong)(_compositionStartPts != GstClockTimeNone && buffer.Pts > _compositionStartPts
            ? buffer.Pts - _compositionStartPts
            : 0);

        // Drop audio until sincePts >= clip offset
        if (_compositionStartPts == GstClockTimeNone || sincePts < (ulong)_startTime.TotalNanoseconds)
        {
            _droppedHeadAudioBuffers++;
            return PadProbeReturn.Drop;
        }

        _audioHeadTrimmed = true;
        _eventSource.Info(
            "Clip audio head trimmed: asked for {0} ms, kept from {1} ms, dropped {2} buffers",
            (long)_startTime.TotalMilliseconds,
            sincePts / 1_000_000,
            _droppedHeadAudioBuffers);
        return PadProbeReturn.Ok;
    }

    /// <summary>
    /// Forwards GStreamer log messages to NLog at the matching level, tagged "[remux]"; any other
    /// level is logged as Info.
    /// </summary>
    private static void OnLog(object? sender, GstLogEvent e)
    {
        switch (e.LogLevel)
        {
            case GLib.LogLevelFlags.Error:
                _logger.Error(e.Exception, "[remux] {0}", e.Message); break;
            case GLib.LogLevelFlags.Warning:
                _logger.Warn(e.Exception, "[remux] {0}", e.Message); break;
            case GLib.LogLevelFlags.Debug:
                _logger.Debug("[remux] {0}", e.Message); break;
            default:
                _logger.Info("[remux] {0}", e.Message); break;
        }
    }

    private void OnEos(object? sender, EventArgs e)
    {
        // Gaps wider than ~300 ms are real holes in the input rather than
        // frame-duration noise. If the output figure is lower, the hole was
        // compressed away by the re-encode.
        if (_inMaxGapNs > 300_000_000 || _outMaxGapNs > 300_000_000)
        {
            _eventSource.Info(
                "Clip timeline gaps: largest in {0} ms, largest out {1} ms{2}",
                _inMaxGapNs / 1_000_000,
                _outMaxGapNs / 1_000_000,
                _inMaxGapNs > _outMaxGapNs + 300_000_000 ? " - GAP LOST in the re-encode; the overlay will lag by the difference" : string.Empty);
        }

        // Report how much was actually written against the requested duration.
        if (_outFirstPts != GstClockTimeNone && _outPrevPts != GstClockTimeNone)
        {
            // The written span is the last output PTS minus the first. Example: asked 11000 ms,
            // written 9500 ms; 9500 + 1000 < 11000, so the clip is reported as SHORT, while
            // anything within 1 s counts as complete.
            var writtenMs = (_outPrevPts - _outFirstPts) / 1_000_000;

            var duration = _duration;
            var requestedMs = duration.HasValue ? (long)duration.Value.TotalMilliseconds : 0;
            _eventSource.Info(
                "Clip written: {0} frames over {1} ms (asked {2} ms){3}",
                _outFrames,
                writtenMs,
                requestedMs,
                requestedMs > 0 && writtenMs + 1000 < (ulong)requestedMs
                    ? " - SHORT, the source ran out (newest DVR segment still being written?)"
                    : string.Empty);
        }

        // Completion is signalled only after the telemetry is logged, so the caller sees all of it
        // before Completed resolves.
        _completionSource.TrySetResult();
    }

    /// <summary>
    /// Faults Completed with the pipeline message, keeping the original exception as the inner
    /// exception.
    /// </summary>
    private void OnError(object? sender, (string Message, Exception? Exception, string? DebugInfo) e)
        => _completionSource.TrySetException(new Exception("Remux pipeline error: " + e.Message, e.Exception));

    protected override void OnDisposing()
    {
        // Disconnects only if Start connected the handler, and clears the id so a second dispose
        // does nothing here.
        if (_formatLocationHandlerId != 0 && _srcHandle != IntPtr.Zero)
        {
            GstNativeMethods.g_signal_handler_disconnect(_srcHandle, _formatLocationHandlerId);
            _formatLocationHandlerId = 0;
            _formatLocationDelegate = null;
        }

        _eventSource.OnEos -= OnEos;
        _eventSource.OnError -= OnError;
        _eventSource.OnAsyncDone -= OnAsyncDone;
    }
}
