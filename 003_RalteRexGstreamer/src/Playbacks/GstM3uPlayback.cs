/*
 * Plays a camera path through a GStreamer decode bin: uridecodebin for paths starting with "rtsp",
 * otherwise uridecodebin3 with an assumed connection speed. Its source-setup handler passes RTSP
 * transport and latency to an rtspsrc. As elements appear inside the pipeline, H.264/H.265 parsers
 * in the decode bin expose encoded video, and each tsdemux gets probes on its video pad. Those
 * probes keep a running PTS offset across timestamp jumps and push a shifted copy of the last
 * captured segment event. Decoded video pads feed a "video-tee", and audio pads feed a conversion
 * chain into an audio sink.
 */
using Gst;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Parameters;
using RalteRex.Gstreamer.Stats;

namespace RalteRex.Gstreamer.Playbacks;

public class GstM3uPlayback : GstPlaybackBase
{
    private CameraParameters _cameraParameters;
    private PlaybackType _playbackType;

    /// <summary>
    /// Frame duration used when a buffer has no duration or a non-positive one; it also sets how
    /// far past the last PTS a corrected buffer lands.
    /// </summary>
    private static readonly TimeSpan _defaultFrameDuration = TimeSpan.FromMilliseconds(40);
    /// <summary>
    /// Amount added to incoming PTS values to keep them continuous. It is zero until the first
    /// correction, and its sign picks which segment field PushOffsetSegment shifts.
    /// </summary>
    private TimeSpan _ptsOffset = TimeSpan.Zero;
    private TimeSpan? _lastPts;
    private Element? _tsdemuxElement;
    /// <summary>
    /// Set to CooldownBufferCount on each correction and decremented once per buffer with a PTS;
    /// here it only shows up in the correction log.
    /// </summary>
    private int _cooldownBuffers = 0;
    /// <summary>
    /// Last segment event seen on the tsdemux video pad, kept unshifted so each push applies the
    /// current offset to the original values.
    /// </summary>
    private Segment? _baseSegment;
    private bool _badBaseSegmentReported;
    /// <summary>
    /// True while PushOffsetSegment pushes its own event, so CaptureSegmentProbe does not take that
    /// shifted segment as the new baseline.
    /// </summary>
    private bool _isPushingSegment;
    private bool _segmentNeedsPush;

    private const int CooldownBufferCount = 150;
    private const bool CooldownBufferEnabled = false;
    private const bool TimestampCorrectionEnabled = true;
    /// <summary>
    /// Passed as uridecodebin3's connection-speed, which GStreamer reads in kbit/s.
    /// </summary>
    const ulong AssumedConnectionSpeedKbps = 100_000;

    public GstM3uPlayback(IGstreamerBackend backend, CameraParameters cameraParameters, GstStreamEventSource eventSource, IVideoViewProvider videoViewProvider)
        : base(PipelineHelpers.PipelineName("m3u_pipeline", cameraParameters.Name), backend, eventSource, videoViewProvider)
    {
        _cameraParameters = cameraParameters;
        // A prefix check, so "rtsps" paths also count as RTSP.
        _playbackType = cameraParameters.Path.StartsWith("rtsp") ? PlaybackType.Rtsp : PlaybackType.M3U;
    }

    public override PlaybackType PlaybackType => _playbackType;

    public override async Task Start()
    {
        var path = _cameraParameters.Path;
        ElementDefinitionBase uriDecodeBin;
        if (_playbackType == PlaybackType.Rtsp)
        {
            uriDecodeBin = PipelineHelpers.New(
                "uridecodebin",
                "uridecodebin",
                new { uri = path },
                [new SignalHandlerDefinition("source-setup", SourceSetupHandler)]);
        }
        else
        {
            uriDecodeBin = PipelineHelpers.New(
                "uridecodebin3",
                "uridecodebin",
                new { uri = path, connection_speed = AssumedConnectionSpeedKbps },
                [new SignalHandlerDefinition("source-setup", SourceSetupHandler)]);
        }
        // The decode bin is linked before StartInternal runs, so its signal handlers are attached
        // before the source is created.
        Link([uriDecodeBin]);
        await StartInternal();
    }

    /// <summary>
    /// uridecodebin's "source-setup": the source element made for the uri. An rtspsrc takes the
    /// camera's RTSP transport and latency, as GstRtspPlayback sets them.
    /// </summary>
    private void SourceSetupHandler(object o, GLib.SignalArgs args)
    {
        var source = (Element)args.Args[0]!;
        _eventSource.Debug("Source '{0}' ({1}) set up for {2}", source.Name, source.Factory?.Name ?? "?", _cameraParameters.Path);
        // Sources that are not rtspsrc, and cameras without RTSP parameters, keep their default
        // settings.
        if (source.Factory?.Name == "rtspsrc" && _cameraParameters.ProtocolConfig is CamaraRtspParameters rtspParameters)
        {
            var settings = rtspParameters.Settings;
            source["protocols"] = settings.Protocol;
            source["latency"] = settings.LatencyMs;
        }
    }

    protected override void OnDeepElementAdded(Element o, DeepElementAddedArgs args)
    {
        var element = args.Element;
        var elementName = element.Factory.Name;
        // Parsers are exposed only when they sit inside the decode bin, which Start names
        // "uridecodebin".
        if (elementName is "h264parse" or "h265parse")
        {
            if (IsInside(element, "uridecodebin"))
            {
                ExposeEncodedVideo(element, "src");
            }
        }
        // Matches any factory name containing "tsdemux". Pads are hooked through PadAdded because
        // the demuxer creates them only after it reads the stream.
        if (element.Factory.Name.Contains("tsdemux"))
        {
            _eventSource.Debug("Found tsdemux element '{0}', attaching timestamp fix", element.Name);
            _tsdemuxElement = element;
            _tsdemuxElement.PadAdded += OnTsdemuxPadAdded;
        }
    }

    /// <summary>
    /// Walks up the parent chain and matches on element name, not factory name. It returns false
    /// for a top-level element.
    /// </summary>
    private static bool IsInside(Gst.Object element, string binName)
    {
        for (var parent = element.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent.Name == binName) return true;
        }
        return false;
    }

    private void OnTsdemuxPadAdded(object o, PadAddedArgs args)
    {
        var pad = args.NewPad;
        var caps = pad.CurrentCaps;
        var isVideo = false;
        // Caps may not be set yet when the pad is added. In that case the pad name decides whether
        // it is video, and the codec is not reported.
        if (caps is not null && caps.Size > 0)
        {
            isVideo = caps[0].Name.StartsWith("video");
            if (isVideo)
            {
                // For example, "video/x-h265" becomes "H265".
                var codec = caps[0].Name.Replace("video/x-", "").ToUpperInvariant();
                Stats.UpdateStreamInfo(info => info with { Codec = codec });
            }
        }
        else
        {
            isVideo = pad.Name.Contains("video");
        }
        if (isVideo)
        {
            _eventSource.Debug("Adding timestamp fix probe to tsdemux video pad '{0}'", pad.Name);
            pad.AddProbe(PadProbeType.EventDownstream, CaptureSegmentProbe);
            pad.AddProbe(PadProbeType.Buffer, FixTimestampsProbe);
        }
    }

    private PadProbeReturn CaptureSegmentProbe(Pad pad, PadProbeInfo info)
    {
        if (_isPushingSegment)
        {
            return PadProbeReturn.Ok;
        }

        using var evt = info.Event;
        if (evt.Type == EventType.Segment)
        {
            // Stored unshifted. On the first playlist segment the offset is zero, so the event
            // passes through as is and nothing is queued.
            _baseSegment = evt.ParseSegment();
            // If an offset is already active (subsequent playlist segment), defer the push to the next buffer
            if (_ptsOffset != TimeSpan.Zero)
            {
                _segmentNeedsPush = true;
            }
        }
        return PadProbeReturn.Ok;
    }

    private void PushOffsetSegment(Pad pad)
    {
        if (!_baseSegment.HasValue)
        {
            _eventSource.Debug("Timestamp fix: no baseline segment captured yet, skipping correction");
            return;
        }

        var seg = _baseSegment.Value;
        var offsetNs = (long)_ptsOffset.TotalNanoseconds;
        if (offsetNs >= 0)
        {
            // Adding to base raises the running time of all later buffers. Example: offset 8.04 s
            // adds 8,040,000,000 ns to base.
            seg.Base += (ulong)offsetNs;
        }
        else
        {
            // A negative offset is applied by raising start instead, since base and start are
            // unsigned. Running time is pts minus start plus base, so this lowers it by the same
            // amount.
            seg.Start += (ulong)(-offsetNs);
        }

        if (seg.Rate == 0.0)
        {
            // One flag covers both warnings below, so each playback instance logs at most one of
            // them.
            if (!_badBaseSegmentReported)
            {
                _badBaseSegmentReported = true;
                _eventSource.Warning(
                    "Timestamp fix: baseline segment has rate 0 - correction skipped. format={0}, start={1}, base={2}, stop={3}, appliedRate={4}, offset={5:g}",
                    seg.Format, seg.Start, seg.Base, seg.Stop, seg.AppliedRate, _ptsOffset);
            }
            return;
        }

        var segEvent = Event.NewSegment(seg);
        if (segEvent is null)
        {
            if (!_badBaseSegmentReported)
            {
                _badBaseSegmentReported = true;
                _eventSource.Warning(
                    "Timestamp fix: gst_event_new_segment returned null - correction skipped. format={0}, rate={1}, start={2}, base={3}",
                    seg.Format, seg.Rate, seg.Start, seg.Base);
            }
            return;
        }
        // PushEvent goes through the pad's event probe on this thread, so the flag must be set
        // before the push and cleared in finally.
        _isPushingSegment = true;
        try
        {
            pad.PushEvent(segEvent);
        }
        finally
        {
            _isPushingSegment = false;
        }
    }

    private PadProbeReturn FixTimestampsProbe(Pad pad, PadProbeInfo info)
    {
        using var buffer = info.Buffer;
        var duration = buffer.Duration.ToTimeSpan() ?? _defaultFrameDuration;
        if(duration <= TimeSpan.Zero)
        {
            duration = _defaultFrameDuration;
        }
        var pts = buffer.Pts.ToTimeSpan();
        if (pts.HasValue)
        {
            // The buffer's own PTS is not rewritten. The offset reaches downstream only through
            // the shifted segment event.
            var newPts = pts.Value + _ptsOffset;
            var offsetBeforeFix = _ptsOffset;
            if (_lastPts.HasValue)
            {
                var lastPts = _lastPts.Value;
                var diff = newPts - lastPts;
                // Adjust only on backwards jumps or forward gaps larger than 500ms (ignore small jitter)
                if (diff < TimeSpan.Zero || diff > TimeSpan.FromMilliseconds(500))
                {
                    // Moves the buffer to one frame after the previous one. Example: last 10 s,
                    // incoming 2 s, duration 40 ms, gives offset 10.04 − 2 = 8.04 s and new PTS
                    // 10.04 s. A forward jump to 20 s instead gives offset −9.96 s.
                    _ptsOffset = lastPts + duration - pts.Value;
                    newPts = pts.Value + _ptsOffset;
                    _cooldownBuffers = CooldownBufferCount;
                    _eventSource.Info("Timestamp discontinuity corrected (diff {0}), new offset: {1}, start time: {2}, cooldown buffers: {3}", diff, _ptsOffset, PlayingStartTime, _cooldownBuffers);
                }
            }
            if (_cooldownBuffers > 0)
            {
                _cooldownBuffers--;
            }
            if (newPts < TimeSpan.Zero) newPts = TimeSpan.Zero;

            if (_ptsOffset != offsetBeforeFix)
            {
                _segmentNeedsPush = true;
            }

            // This covers both a fresh correction and a segment event deferred by
            // CaptureSegmentProbe. Pushing just before this buffer keeps the shifted segment ahead
            // of the data it applies to.
            if (_segmentNeedsPush)
            {
                PushOffsetSegment(pad);
                _segmentNeedsPush = false;
            }

            _lastPts = newPts;
        }
        return PadProbeReturn.Ok;
    }

    protected override void OnPadAddedToElement(Element element, PadAddedArgs padAddedArgs)
    {
        if (element.Name == "uridecodebin")
        {
            PadAddedToUriDecodeBin(element, padAddedArgs);
        }
    }

    private void PadAddedToUriDecodeBin(Element uriDecodeBin, PadAddedArgs args)
    {
        var padName = args.NewPad.Name;

        // Video is recognised by caps or by a "video" pad-name prefix; audio is recognised the
        // same way.
        var caps = (Gst.Caps)args.NewPad.GetProperty("caps");
        var isVideo = (caps is not null && caps.Size > 0 && caps[0].Name.StartsWith("video")) || padName.StartsWith("video");
        var isAudio = (caps is not null && caps.Size > 0 && caps[0].Name.StartsWith("audio")) || padName.StartsWith("audio");
        if (isVideo)
        {
            // allow-not-linked keeps the tee from failing when no branch is attached yet.
            LinkFromPad(args.NewPad, [PipelineHelpers.New("tee", "video-tee", new { allow_not_linked = true })]);
        }

        // Only RTSP parameters can turn audio off. For other camera configurations, audio pads are
        // always linked.
        var audioEnabled = (_cameraParameters.ProtocolConfig as CamaraRtspParameters)?.AudioEnabled ?? true;
        if (isAudio && audioEnabled)
        {
            Link([
                PipelineHelpers.Get(uriDecodeBin),
                PipelineHelpers.GstQueue2("q_audio"),
                PipelineHelpers.New("audioconvert"),
                PipelineHelpers.New("audioresample"),
                PipelineHelpers.GstQueue2("q_audio_resample"),
                PipelineHelpers.New("tee", "audio-tee"),
                PipelineHelpers.GstQueue2("q_audio_after_tee"),
                CreateAudioSink("audio-sink")
            ]);
            UpdateCapabilities(c => c.IsAudioAvailable = true);
        }
    }

    protected override void OnDisposing()
    {
    }

    protected override void OnPipelineStopped()
    {
        if (_tsdemuxElement is not null)
        {
            // Drops the handler and the reference so a later start does not hook the same demuxer
            // twice.
            _tsdemuxElement.PadAdded -= OnTsdemuxPadAdded;
            _tsdemuxElement = null;
        }
    }
}
