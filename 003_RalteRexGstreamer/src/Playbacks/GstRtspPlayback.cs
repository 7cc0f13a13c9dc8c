/*
 * Builds and runs a GStreamer playback pipeline for an RTSP camera. Start links a single rtspsrc
 * configured from the camera's profile settings and starts the pipeline. The video and audio
 * branches are linked later, when rtspsrc exposes its pads. Jitter buffers that appear inside the
 * source are configured and collected under a lock, and the first one whose source pad carries
 * video is cached. That cached buffer drives both the per-packet delay and network-gap probes and
 * the counters QueryStreamHealth reads. Probes on other jitter buffers remove themselves once the
 * video one is known, and disposal empties the list and the cache.
 */
namespace RalteRex.Gstreamer.Playbacks;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Backends;
using ElementDefinition;
using Gst;
using Helpers;
using Parameters;
using Stats;

public class GstRtspPlayback : GstPlaybackBase
{
    private CameraParameters? _cameraParameters;
    private CamaraRtspParameters? _rtspParameters;

    /// <summary>
    /// Profile values used throughout the pipeline build, taken once in the constructor so every
    /// element reads the same settings.
    /// </summary>
    private readonly RtspProfileSettings _settings;

    // rtspsrc creates one jitter buffer per media stream; the one carrying
    // video is resolved lazily from this list.
    private readonly List<Element> _jitterBuffers = new();
    /// <summary>
    /// Guards both _jitterBuffers and _videoJitterBuffer, which are touched by the element-added
    /// handler, by pad probes running on streaming threads and by disposal.
    /// </summary>
    private readonly object _jitterBufferLock = new();
    private Element? _videoJitterBuffer;

    /// <summary>
    /// Passed to rtspsrc's buffer_mode through ToPropertyValue when Start builds the source.
    /// </summary>
    internal const RtspJitterBufferMode JitterBufferMode = RtspJitterBufferMode.Slave;

    /// <summary>
    /// Stopwatch timestamp of the last video packet entering the jitter buffer; zero means none has
    /// arrived yet.
    /// </summary>
    private long _lastVideoPacketTicks;
    /// <summary>
    /// A gap of this size or more between two consecutive video packets is logged; packets 600 ms
    /// apart warn, packets 499 ms apart do not.
    /// </summary>
    private static readonly TimeSpan NetworkGapThreshold = TimeSpan.FromMilliseconds(500);

    public GstRtspPlayback(
        IGstreamerBackend backend,
        CameraParameters parameters,
        GstStreamEventSource eventSource,
        IVideoViewProvider videoViewProvider)
        : base(PipelineHelpers.PipelineName("pipe-rtsp", parameters.Name), backend, eventSource, videoViewProvider)
    {
        _cameraParameters = parameters;
        // A missing or differently typed ProtocolConfig falls back to a default parameter object,
        // so the profile settings then come from its defaults.
        _rtspParameters = parameters.ProtocolConfig as CamaraRtspParameters ?? new CamaraRtspParameters();

        // The whole profile, resolved exactly once - see RtspProfileSettings.
        _settings = _rtspParameters.Settings;
    }


    public override PlaybackType PlaybackType => PlaybackType.Rtsp;


    internal override TimeSpan BranchQueueDuration => _settings.BranchQueue;

    internal override bool SyncSinkToClock => _settings.SyncToClock;

    /// <summary>
    /// Only the source element is linked here; depayloading, decoding and audio are attached from
    /// pad-added callbacks once rtspsrc announces its streams.
    /// </summary>
    public async override System.Threading.Tasks.Task Start()
    {
        _eventSource.Info("Connecting to RTSP stream {0}, profile {1} ({2})", _cameraParameters.Path, _settings.Profile, _settings.Summary);

        // Timeouts are converted to whole microseconds, so a 5 s TcpTimeout becomes 5,000,000.
        var elementDefinition = PipelineHelpers.New(
            "rtspsrc",
            "rtspsrc",
            new
            {
                location = _cameraParameters.Path,
                ntp_sync = false,
                protocols = _settings.Protocol,
                use_pipeline_clock = false,
                latency = _settings.LatencyMs,
                tcp_timeout = (ulong)_settings.TcpTimeout.TotalMicroseconds,
                drop_on_latency = false,
                do_rtsp_keep_alive = true,
                buffer_mode = JitterBufferMode.ToPropertyValue(),
                recover_camera_clock = _settings.RecoverCameraClock,
                timeout = (ulong)_settings.UdpTimeout.TotalMicroseconds,
                udp_buffer_size = _settings.UdpBufferSize,
                do_retransmission = _settings.DoRetransmission,
                probation = _settings.Probation
            });

        Link([elementDefinition]);

        await StartInternal();
    }


    /// <summary>
    /// The names matched here are the ones given to the source in Start and to the decodebin in
    /// RtspSrcPadAdded; the audio check repeats the AudioEnabled guard used when that decodebin is
    /// created.
    /// </summary>
    protected override void OnPadAddedToElement(Element element, PadAddedArgs padAddedArgs)
    {
        if (element.Name == "rtspsrc")
        {
            RtspSrcPadAdded(element, padAddedArgs);
        }

        if (element.Name == "audio_decodebin" && _settings.AudioEnabled)
        {
            AudioDecodebinPadAdded(element, padAddedArgs);
        }
    }

    protected override void OnDeepElementAdded(Element o, DeepElementAddedArgs args)
    {
        var addedElement = args.Element;
        // Matches any element whose factory name contains "rtpjitterbuffer"; a null element,
        // factory or name makes the comparison false and skips it.
        if (addedElement?.Factory?.Name?.Contains("rtpjitterbuffer") != true)
        {
            return;
        }

        // If setting do-lost throws, the element is neither collected nor probed, so it can never
        // become the video jitter buffer.
        try
        {
            addedElement["do-lost"] = _settings.DoLost;
            
            _eventSource.Debug("Configured {0}: do-lost = {1}", addedElement.Name, _settings.DoLost);

            lock (_jitterBufferLock)
            {
                _jitterBuffers.Add(addedElement);
            }

            // Probes go on every jitter buffer because which one carries video is only known
            // later, once caps reach its source pad.
            AttachDelayProbes(addedElement);
        }
        catch (Exception ex)
        {
            _eventSource.Warning("Failed to configure {0}: {1}", addedElement.Name, ex.Message);
        }
    }

    /// <summary>
    /// Measures how long each packet waits inside its jitter buffer.
    /// </summary>
    private void AttachDelayProbes(Element jitterBuffer)
    {
        // One tracker is created on the first jitter buffer and shared by all later ones.
        var tracker = FrameDelay ??= new FrameDelayTracker();

        using var sinkPad = jitterBuffer.GetStaticPad("sink");
        // Inbound packets also feed the network-gap check; the packet's PTS is dropped here, while
        // the source-side probe passes both the RTP timestamp and the PTS to PacketOut.
        sinkPad?.AddProbe(PadProbeType.Buffer | PadProbeType.BufferList, (_, info) =>
            ProbeRtp(jitterBuffer, info, (ts, _) =>
            {
                NoteVideoPacketArrival();
                tracker.PacketIn(ts);
            }));

        using var srcPad = jitterBuffer.GetStaticPad("src");
        srcPad?.AddProbe(PadProbeType.Buffer | PadProbeType.BufferList, (_, info) =>
            ProbeRtp(jitterBuffer, info, tracker.PacketOut));
    }

    // Reports the RTP packets passing a jitter buffer. Only the video jitter
    // buffer is measured; probes on any other jitter buffer remove themselves.
    private PadProbeReturn ProbeRtp(Element jitterBuffer, PadProbeInfo info, Action<uint, ulong> onPacket)
    {
        // Returns Ok while no video buffer is known, so the probe stays and retries on the next
        // packet; it returns Remove only once a different buffer has been identified as video.
        try
        {
            var videoBuffer = ResolveVideoJitterBuffer();
            if (videoBuffer is null)
            {
                return PadProbeReturn.Ok;
            }
            if (videoBuffer != jitterBuffer)
            {
                return PadProbeReturn.Remove;
            }

            // A buffer list is reported packet by packet in list order.
            if (info.Type.HasFlag(PadProbeType.BufferList))
            {
                using var bufferList = info.BufferList;
                for (uint i = 0; i < bufferList.Length(); i++)
                {
                    ReportPacket(bufferList.Get(i), onPacket);
                }
            }
            else
            {
                using var buffer = info.Buffer;
                ReportPacket(buffer, onPacket);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and the probe is kept, so one bad packet does not detach
            // measurement.
            _eventSource.Debug("Delay probe failed: {0}", ex.Message);
        }

        return PadProbeReturn.Ok;
    }

    private void NoteVideoPacketArrival()
    {
        var now = Stopwatch.GetTimestamp();
        // The atomic exchange gives each concurrent arrival exactly one previous timestamp to
        // compare against.
        var previous = Interlocked.Exchange(ref _lastVideoPacketTicks, now);

        // The first packet has nothing to measure against.
        if (previous == 0)
        {
            return;
        }

        var gap = Stopwatch.GetElapsedTime(previous, now);

        if (gap >= NetworkGapThreshold)
        {
            _eventSource.Warning("Network gap: no video RTP packets arrived for {0} ms", (long)gap.TotalMilliseconds);
        }
    }

    private static void ReportPacket(Gst.Buffer buffer, Action<uint, ulong> onPacket)
    {
        // Buffers that cannot be mapped for reading are skipped without reporting.
        if (!buffer.Map(out var map, MapFlags.Read))
        {
            return;
        }

        try
        {
            // The RTP timestamp sits in octets 4..7 of the header, big-endian.
            if (map.Size >= 8)
            {
                // Reverses the four bytes read at offset 4; on a little-endian host bytes 00 00 01
                // 02 are read as 0x02010000 and give 258.
                var timestamp = BinaryPrimitives.ReverseEndianness((uint)Marshal.ReadInt32(map.DataPtr, 4));
                onPacket(timestamp, buffer.Pts);
            }
        }
        finally
        {
            // Runs even if the callback throws, so the mapping is always released.
            buffer.Unmap(map);
        }
    }

    // Returns the jitter buffer whose source pad carries video, caching the
    // first match.
    private Element? ResolveVideoJitterBuffer()
    {
        // Only a found buffer is cached; a null result rescans the list on every call, until caps
        // have been negotiated on a video source pad.
        lock (_jitterBufferLock)
        {
            if (_videoJitterBuffer != null)
            {
                return _videoJitterBuffer;
            }

            foreach (var candidate in _jitterBuffers)
            {
                try
                {
                    using var srcPad = candidate.GetStaticPad("src");
                    if (srcPad != null && GstHelper.GetPadMediaType(srcPad) == "video")
                    {
                        _videoJitterBuffer = candidate;
                        return _videoJitterBuffer;
                    }
                }
                catch (Exception ex)
                {
                    // A candidate whose classification throws is skipped now and checked again on
                    // a later call.
                    _eventSource.Debug("Failed to classify jitter buffer {0}: {1}", candidate.Name, ex.Message);
                }
            }

            return null;
        }
    }

    private void RtspSrcPadAdded(Element rtspsrc, PadAddedArgs args)
    {
        var mediaType = GstHelper.GetPadMediaType(args.NewPad);

        if (mediaType == "video")
        {
            // Report the video codec as soon as the pad exists.
            var encoding = GstHelper.GetPadEncoding(args.NewPad);

            // Pads with any other video encoding, and pads of other media types, are left
            // unlinked.
            if (encoding is "H264" or "H265")
            {
                var isH264 = encoding == "H264";
                Stats.UpdateStreamInfo(info => info with { Codec = encoding, Transport = RtspProfileSettings.ProtocolName(_settings.Protocol) });

                var depayElement = isH264 ? "rtph264depay" : "rtph265depay";
                var parseElement = isH264 ? "h264parse" : "h265parse";
                var capsString = isH264
                    ? "video/x-h264,stream-format=byte-stream,alignment=au"
                    : "video/x-h265,stream-format=byte-stream,alignment=au";

                // The fixup element is only instantiated when needed.
                var fixedCaps = RtpSpropSanitizer.BuildSanitizedRtpCaps(args.NewPad);
                // Spreads to nothing in the chain below unless sanitized caps were produced.
                ElementDefinitionBase[] spropFixups = [];

                if (fixedCaps is not null)
                {
                    _eventSource.Warning(
                        "Camera's SDP parameter sets carry Annex-B start codes; correcting them: {0}",
                        fixedCaps);

                    // The capssetter replaces the pad's caps outright instead of merging them, so
                    // the corrected parameter sets take effect.
                    spropFixups =
                    [
                        PipelineHelpers.New(
                            "capssetter",
                            "sprop-fixup",
                            new
                            {
                                replace = true,
                                join = false,
                                caps = fixedCaps
                            })
                    ];
                }

                // The encoded tee sits before the queue so compressed video can be branched off
                // before decoding; the queue is bounded only by time, since zero byte and buffer
                // limits mean unlimited in queue2.
                LinkFromPad(args.NewPad,
                    [
                        ..spropFixups,
                        PipelineHelpers.New(
                            depayElement,
                            new
                            {
                                wait_for_keyframe = _settings.DepayWaitForKeyframe,
                                request_keyframe = _settings.DepayRequestKeyframe
                            }),
                        // config-interval=-1 on the parser re-signals SPS/PPS on
                        // every IDR.
                        PipelineHelpers.New(parseElement, new
                            {
                                disable_passthrough = true,
                                config_interval = -1
                            }),
                        PipelineHelpers.New(
                            "capsfilter",
                            new { caps = Gst.Global.CapsFromString(capsString) }),
                        PipelineHelpers.New(
                            "tee",
                            "encoded-video-tee"),
                        PipelineHelpers.GstQueue2(
                            "q_before_decoder",
                            maxSizeBytes: 0,
                            maxSizeTime: _settings.PreDecoderQueue,
                            maxSizeBuffers: 0,
                            useBuffering: false),
                        _backend.CreateDecoder(encoding, _settings.LowLatencyDecoder),
                        PipelineHelpers.New(
                            "tee",
                            "video-tee",
                            new { allow_not_linked = true })
                    ]);

                // Encoded-stream statistics are attached only if the tee was created by the link
                // above.
                if (FindNullable("encoded-video-tee") is { } encodedVideoTee)
                {
                    AttachEncodedStatsProbe(encodedVideoTee);
                }
            }
        }

        if (mediaType == "audio")
        {
            // Reported independently of the audio-enabled setting below, so the
            // UI states what the stream carries rather than what it is allowed
            // to play.
            var audioEncoding = GstHelper.GetPadEncoding(args.NewPad);
            Stats.UpdateStreamInfo(info => info with
            {
                AudioTrack = string.IsNullOrEmpty(audioEncoding) ? "audio" : audioEncoding
            });

            if (_settings.AudioEnabled)
            {
                LinkFromPad(args.NewPad,
                    [
                        PipelineHelpers.GstQueue2("q_audio_before_decodebin", maxSizeTime: TimeSpan.FromSeconds(1)),
                        PipelineHelpers.New("decodebin", "audio_decodebin")
                    ]);
            }
            else
            {
                _eventSource.Debug("Audio disabled for this camera - discarding the audio stream");

                // A non-async, unsynced fakesink keeps the discarded audio from holding up preroll
                // or waiting on the clock.
                LinkFromPad(args.NewPad,
                    [
                        PipelineHelpers.GstQueue2("q_audio_discard", maxSizeTime: TimeSpan.FromSeconds(1)),
                        PipelineHelpers.New(
                            "fakesink",
                            "audio-discard-sink",
                            new { async_ = false, sync = false })
                    ]);
            }
        }
    }

    // Only reached when audio is enabled: the pad is left to the discard branch
    // otherwise.
    private void AudioDecodebinPadAdded(Element audioDecodeBin, PadAddedArgs args)
    {
        // The decodebin is the chain's head, so each decoded pad it exposes is linked through rate
        // fixing, conversion and resampling into the audio tee and sink.
        Link([
            PipelineHelpers.Get(audioDecodeBin),
            PipelineHelpers.GstQueue2("q_audio_after_decodebin"),
            PipelineHelpers.New("audiorate"),
            PipelineHelpers.New("audioconvert"),
            PipelineHelpers.New("audioresample"),
            PipelineHelpers.New("tee", "audio-tee"),
            // A queue decouples the sink from the tee, so a recorder added to the tee later is not
            // held up while this sink prerolls.
            PipelineHelpers.GstQueue2("q_audio_after_tee"),
            PipelineHelpers.New(
                "volume",
                "audio-volume",
                new { volume = Volume / 100d }),
            PipelineHelpers.New("audioconvert"),
            CreateAudioSink("audio-sink")
        ]);

        // Set only after the sink chain is linked, so audio is advertised once it can actually
        // play.
        UpdateCapabilities(c => c.IsAudioAvailable = true);
    }

    /// <summary>
    /// Returns null when disposed, when no video jitter buffer is known yet, when the stats
    /// structure is absent, or when reading it fails.
    /// </summary>
    public override StreamHealth? QueryStreamHealth()
    {
        if (IsDisposed)
        {
            return null;
        }

        var jitterBuffer = ResolveVideoJitterBuffer();
        if (jitterBuffer is null)
        {
            return null;
        }

        var stats = IntPtr.Zero;
        try
        {
            // The structure obtained here is owned by this method and freed in the finally block
            // on every path.
            stats = GstNativeMethods.GetStructureProperty(jitterBuffer.Handle, "stats");
            if (stats == IntPtr.Zero)
            {
                return null;
            }

            // Counters map from jitter-buffer stats fields: pushed packets, lost, late, and
            // retransmissions that succeeded.
            return new StreamHealth
            {
                Received = ReadCounter(stats, "num-pushed"),
                Lost = ReadCounter(stats, "num-lost"),
                Late = ReadCounter(stats, "num-late"),
                Recovered = ReadCounter(stats, "rtx-success-count")
            };
        }
        catch (Exception ex)
        {
            _eventSource.Debug("Failed to read jitter buffer stats: {0}", ex.Message);
            return null;
        }
        finally
        {
            if (stats != IntPtr.Zero)
            {
                GstNativeMethods.gst_structure_free(stats);
            }
        }
    }

    /// <summary>
    /// Reads an unsigned 64-bit field and casts it to long.
    /// </summary>
    private static long ReadCounter(IntPtr stats, string field) =>
        (long)GstNativeMethods.ReadStructureUint64(stats, field);

    protected override void OnDisposing()
    {
        // Taken under the lock so a probe resolving concurrently sees either the full state or
        // none; afterwards resolution returns null and probes stop reporting.
        lock (_jitterBufferLock)
        {
            _jitterBuffers.Clear();
            _videoJitterBuffer = null;
        }
    }
}
