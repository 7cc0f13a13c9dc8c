/*
 * Records a playback pipeline's video, plus audio when an audio tee exists, into Matroska segment
 * files cut by splitmuxsink. Each file is named after the wall-clock time of its first buffer.
 * DvrRecorder starts once the video tee exists, either from the constructor or from the
 * tee-created event. It registers its segment directory with a shared cleanup service, then links
 * either a passthrough chain from an existing encoded tee or a re-encode chain, and joins audio to
 * the same muxer. A probe on the muxer's video pad records each keyframe's video time so
 * WaitForRecordedAsync callers can wait until a moment is written. The singleton cleanup service
 * periodically deletes the files each registration reports as expired.
 */
using Gst;
using RalteRex.Common;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Playbacks;
using Pad = Gst.Pad;

namespace RalteRex.Gstreamer.DvrRecording;

public class DvrRecorder : IAsyncDisposable {
    #region Private Fields
    private const string TimestampOverlayName = "cv-timestamp-overlay";
    /// <summary>
    /// ListTsFiles searches the fixed pattern seg_*.mkv, so this extension and the "seg_" prefix
    /// used in FormatLocationHandler must stay in step with it.
    /// </summary>
    internal const string SegmentMuxer = "matroskamux";
    internal const string SegmentExtension = ".mkv";
    private readonly GstPlaybackBase _playback;
    /// <summary>
    /// Together with _previousRunningTime, this holds the state for GetSegmentStartTime's fallback
    /// estimate; MinValue and Zero mean no earlier segment has been named.
    /// </summary>
    private DateTime _lastFormatLocationTime = DateTime.MinValue;
    private TimeSpan _previousRunningTime = TimeSpan.Zero;
    private readonly GstStreamEventSource _eventSource;
    private string? _continuousSegmentDir;
    private TimeSpan _segmentDuration;
    private LinkedElements? _continuousRecordingElements;
    private LinkedElements? _continuousAudioElements;
    private readonly TimeSpan _maxRecordingTime;
    private DvrCleanupRegistration? _cleanupRegistration;

    // Keyframe notifications - supports waiting until a recorded moment is on disk
    private readonly object _keyframeLock = new();
    /// <summary>
    /// Each entry is completed with true by the first keyframe at or after VideoTime, or with false
    /// by DisposeAsync; it is only touched under _keyframeLock.
    /// </summary>
    private readonly List<(DateTime VideoTime, TaskCompletionSource<bool> Done)> _keyframeWaiters = [];
    /// <summary>
    /// Null until the first keyframe; a null compared with a DateTime is false, so early callers
    /// wait.
    /// </summary>
    private DateTime? _lastKeyframeVideoTime;
    /// <summary>
    /// Volatile because the pad probe reads it on a streaming thread without taking the lock.
    /// </summary>
    private volatile bool _disposed;

    private static readonly TimeSpan MuxFlushGrace = TimeSpan.FromSeconds(1);
    #endregion

    #region Public Methods
    public DvrRecorder(GstPlaybackBase playback, GstStreamEventSource eventSource, string segmentDir,
                       TimeSpan segmentDuration = default, TimeSpan maxRecordingTime = default) {
        _playback = playback;
        _eventSource = eventSource;
        _continuousSegmentDir = segmentDir;
        // A default (zero) argument means 60-second segments and a one-hour retention limit.
        _segmentDuration = segmentDuration == default ? TimeSpan.FromSeconds(60) : segmentDuration;
        _maxRecordingTime = maxRecordingTime == default ? TimeSpan.FromHours(1) : maxRecordingTime;

        // Subscribing before checking VideoTee means a tee created after the check still starts
        // recording through the event.
        _eventSource.OnVideoTeeCreated += EventSource_OnVideoTeeCreated;

        // Also start immediately if tee already exists
        if (_playback.VideoTee != null) {
            StartContinuousRecording();
        }
    }
    #endregion

    #region Private Methods
    private void EventSource_OnVideoTeeCreated(object? sender, EventArgs e) {
        _eventSource.Info($"Video tee created");
        StartContinuousRecording();
    }

    /// <summary>
    /// The directory check runs synchronously; the rest runs on the thread pool, so neither the
    /// constructor nor the event handler blocks on linking, and all failures there are logged
    /// rather than thrown.
    /// </summary>
    private async void StartContinuousRecording() {
        if (_continuousSegmentDir == null) {
            _eventSource.Error("Cannot start continuous recording: segment directory is not configured");
            return;
        }

        await Task.Run(() => {
            try {
                // The registration is stored before any segment exists so FormatLocationHandler
                // can track files, and one cleanup pass runs now instead of waiting ten minutes
                // for the service's first timer tick.
                _cleanupRegistration = DvrSegmentCleanupService.Instance.Register(new DvrCleanupRegistration(
                    _continuousSegmentDir, _segmentDuration, _maxRecordingTime, _eventSource));
                DvrSegmentCleanupService.Instance.Cleanup(_cleanupRegistration);
                // Video must come first: audio needs _continuousRecordingElements and the
                // cv-splitmux element that this step creates.
                StartDvrVideoRecording();
                StartDvrAudioRecording();
            } catch (Exception ex) {
                _eventSource.Error("Failed to start continuous recording: {0}", ex.Message);
            }
        });
    }

    private void StartDvrVideoRecording() {
        Directory.CreateDirectory(_continuousSegmentDir!);

        // Insert a DVR queue between the video tee and the encoder to decouple the slow
        // encoding path from the tee.
        //
        // Passthrough when the source already delivers an encoded stream: the encoded-video-tee
        // copy is muxed as-is, without decoding or encoding.
        // Otherwise, fall back to the software/D3D11 encode chain.
        var encodedVideoTee = _playback.FindNullable("encoded-video-tee");
        // The mere presence of an element named encoded-video-tee selects passthrough; no codec or
        // camera setting is consulted.
        bool passThrough = encodedVideoTee != null;

        if (passThrough) {
            // max_size_time is in nanoseconds, so the default 60 s gives 60,000,000,000.
            _continuousRecordingElements = _playback.Link([
                PipelineHelpers.Get(encodedVideoTee!),
                PipelineHelpers.GstRecordingQueue("q_after_video_enc_tee"),
                PipelineHelpers.New(EncodedParserFor(encodedVideoTee!), "cv-dvr-parse"),
                PipelineHelpers.New("splitmuxsink", "cv-splitmux",
                                    new {
                                        max_size_time = (ulong)_segmentDuration.TotalNanoseconds,
                                        muxer_factory = SegmentMuxer,
                                        async_finalize = true
                                    },
                                    links: [
                                        new SignalHandlerDefinition("format-location-full",
                                                                    FormatLocationHandler)
                                    ])
            ]);
        } else {
            List<ElementDefinitionBase> chain = [
                PipelineHelpers.Get("video-tee"),
                PipelineHelpers.GstRecordingQueue("q_after_video_tee")
            ];

            // Create a separate D3D11 chain for DVR recording
            var d3d11Elements = _playback.CreateD3D11EncoderChain("cv-enc");
            if (d3d11Elements != null) {
                // Add the full D3D11 chain for this consumer
                chain.AddRange(d3d11Elements);
            } else {
                // Software path: download and convert inline. Frames of a backend that keeps them
                // in system memory need no download.
                if (_playback.Backend.ConvertedMemoryFeature != null)
                    chain.Add(PipelineHelpers.New("d3d11download", "cv-d3d11download"));
                chain.Add(PipelineHelpers.New("videoconvert", "cv-vc"));
            }

            // Add encoder only if D3D11 chain is not used
            if (d3d11Elements == null) {
                // The encoder takes the name cv-enc, the same prefix the D3D11 chain uses, since
                // only one of the two exists.
                chain.Add(_playback.CreateEncoder("cv-enc"));
            }

            // Add parser, splitmuxsink
            chain.AddRange([
                PipelineHelpers.New("h264parse", "cv-h264parse", new { config_interval = -1 }),
                PipelineHelpers.New("splitmuxsink", "cv-splitmux",
                                    new {
                                        max_size_time = (ulong)_segmentDuration.TotalNanoseconds,
                                        muxer_factory = SegmentMuxer,
                                        async_finalize = true
                                    },
                                    links: [
                                        new SignalHandlerDefinition("format-location-full",
                                                                    FormatLocationHandler)
                                    ])
            ]);

            // The parser is always h264parse with config_interval -1, which repeats SPS/PPS at
            // every IDR frame so each split file decodes on its own. ExposeReencodedVideo finds it
            // by the name cv-h264parse, so this path assumes an H.264 encoder.
            _continuousRecordingElements = _playback.Link(chain.ToArray());
            ExposeReencodedVideo();
        }

        // Runs for both modes, after linking, because it looks up cv-splitmux.
        WatchKeyframes();

        _eventSource.Debug("Continuous recording started ({0}): {1} ({2}s)",
                           passThrough ? "passthrough" : "re-encode", _continuousSegmentDir,
                           (int)_segmentDuration.TotalSeconds);
    }

    // Remote access sends GetEncodedVideoTap - when the source had no encoded stream of its
    // own, that means exposing this chain's own output (its parser src pad), so remote still
    // has a stream to send. A passthrough chain already exposed the camera's own output via
    // the encoded tee.
    private void ExposeReencodedVideo() {
        var tap = _playback.EncodedVideoTap;
        // IsAttached true means a passthrough chain already supplied the camera's own stream.
        if (tap == null || tap.IsAttached) return;  // no consumer, or passthrough already won

        using var parserSrc = _playback.FindNullable("cv-h264parse")?.GetStaticPad("src");
        if (parserSrc == null) return;

        // The recorder passes itself as owner; DisposeAsync detaches with the same reference.
        tap.Attach(parserSrc.Handle, this);
        _eventSource.Info("[Remote] Remote access will send this camera's recording encode (it has no H.264/H.265 stream of its own)");
    }

    /// <summary>
    /// Which parser factory matches the encoded tee's actual codec (H.264 or H.265).
    /// Resolved by pad capability, so no source/camera setting is needed.
    /// </summary>
    private static string EncodedParserFor(Element encodedVideoTee) {
        using var teeSink = encodedVideoTee.GetStaticPad("sink");
        // Asks the element upstream of the tee which caps it offers.
        using var caps = teeSink?.PeerQueryCaps();
        // Only a first caps structure named video/x-h265 selects h265parse; null, empty or any
        // other caps fall back to h264parse.
        return caps is { Size: > 0 } && caps[0].Name == "video/x-h265" ? "h265parse" : "h264parse";
    }

    private void StartDvrAudioRecording() {
        // Audio joins the video splitmuxsink, so without the video chain there is nothing to
        // attach to.
        if (_continuousSegmentDir == null || _continuousRecordingElements == null)
            return;

        var audioTee = _playback.FindNullable("audio-tee");
        // No audio tee means segments are written video-only, with no message logged.
        if (audioTee == null)
            return;

        _continuousAudioElements = _playback.Link([
            PipelineHelpers.Get(audioTee),
            PipelineHelpers.GstRecordingQueue("q_after_audio_tee"),
            PipelineHelpers.New("audioconvert", "cv-ac"),
            PipelineHelpers.New("avenc_aac", "cv-aac")
        ]);

        var splitmux = _playback.Find("cv-splitmux");
        // Requests a new audio sink pad on splitmuxsink from the audio_%u template.
        var audioSinkPad = splitmux.GetRequestPad("audio_%u");
        if (audioSinkPad == null) {
            _eventSource.Error("Failed to get audio request pad from cv-splitmux");
            return;
        }

        // The Link chain ends at the AAC encoder, so its output is wired to the muxer pad
        // separately.
        var aacSrc = _playback.Find("cv-aac").GetStaticPad("src");
        _playback.LinkPads(aacSrc, audioSinkPad);

        _eventSource.Info("Continuous audio recording enabled");
    }

    private void FormatLocationHandler(object o, GLib.SignalArgs args) {
        if (_continuousSegmentDir == null) {
            // Should be unreachable: the handler is only registered by StartDvrVideoRecording,
            // which returns early when no segment directory is set
            _eventSource.Error("FormatLocationHandler called but continuous recording is not configured");
            return;
        }

        // In format-location-full, Args[1] holds the first sample of the fragment about to be
        // opened.
        var sample = (Sample)args.Args[1]!;
        var segmentStartTime = GetSegmentStartTime(sample);
        // Hours, minutes and seconds are separated by a colon-like letter rather than ':', which
        // Windows file names forbid; a start of 14:05:09.250 yields "seg_<dd.MM.yyyy>
        // 14꞉05꞉09.250.mkv".
        var filename = $"seg_{segmentStartTime:dd.MM.yyyy HH꞉mm꞉ss.fff}{SegmentExtension}";
        // The registration tracks the file's start and duration so cleanup can later judge it
        // expired.
        _cleanupRegistration?.TrackFile(new TsFile(filename, segmentStartTime, _segmentDuration));
        _eventSource.Debug("Saving to file: {0}", new { filename });
        // The returned full path is where splitmuxsink writes the new fragment.
        args.RetVal = Path.Combine(_continuousSegmentDir, filename);
    }

    /// <summary>
    /// Waits until the recording has written past the given video timestamp.
    /// splitmuxsink only finalises a segment on the next keyframe after the boundary, so the
    /// frame is muxed into an open file for a moment before a clip may be cut. Returns false if
    /// that did not happen within the timeout (the recording is stalled or not running).
    /// </summary>
    public async Task<bool> WaitForRecordedAsync(DateTime videoTime, TimeSpan timeout) {
        TaskCompletionSource<bool> done;

        lock (_keyframeLock) {
            // A keyframe already at or after the requested time returns true immediately, without
            // the flush grace delay below.
            if (_lastKeyframeVideoTime >= videoTime)
                return true;

            // Checked under the same lock DisposeAsync holds when clearing, so no waiter can be
            // added after that snapshot and left pending.
            if (_disposed)
                return false;

            // Asynchronous continuations stop OnKeyframe, which runs on a streaming thread, from
            // running callers' code inline.
            done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _keyframeWaiters.Add((videoTime, done));
        }

        if (await Task.WhenAny(done.Task, Task.Delay(timeout)) != done.Task) {
            lock (_keyframeLock) {
                // Removes this waiter so timed-out entries do not pile up; OnKeyframe may already
                // have removed it.
                _keyframeWaiters.RemoveAll(w => w.Done == done);
            }

            return false;
        }

        // A false result comes from DisposeAsync releasing the waiter.
        if (!done.Task.Result) return false;

        // The muxer can enqueue a fresh file before the finished one is reliably on disk
        await Task.Delay(MuxFlushGrace);
        return true;
    }

    private void WatchKeyframes() {
        // Both the pad lookup and the using statement tolerate a missing splitmuxsink.
        using var videoPad = _playback.FindNullable("cv-splitmux")?.GetStaticPad("video");

        if (videoPad == null) {
            _eventSource.Warning("DVR: cannot watch keyframes (no splitmuxsink video pad) - clips will not wait for the recording");
            return;
        }

        videoPad.AddProbe(PadProbeType.Buffer, delegate(Pad pad, PadProbeInfo info) {
            if (_disposed) return PadProbeReturn.Ok;

            using var buffer = info.Buffer;
            // DeltaUnit marks non-key frames; only keyframes go on to release waiters.
            if (buffer == null || buffer.Flags.HasFlag(BufferFlags.DeltaUnit))
                return PadProbeReturn.Ok;

            // Converts the buffer PTS to running time through the pad's segment; a null result
            // skips this buffer.
            var runningTime = GstNativeMethods.PadRunningTime(((GLib.Object)pad).Handle, buffer.Pts);
            if (runningTime == null)
                return PadProbeReturn.Ok;

            // Running time is in nanoseconds and ticks are 100 ns, so 5,000,000,000 ns becomes
            // 50,000,000 ticks, 5 s after PlayingStartTime; this is the same base
            // GetSegmentStartTime uses, keeping both clocks comparable.
            OnKeyframe(_playback.PlayingStartTime + TimeSpan.FromTicks((long)(runningTime.Value / 100ul)));
            return PadProbeReturn.Ok;
        });
    }

    private void OnKeyframe(DateTime videoTime) {
        List<TaskCompletionSource<bool>>? released = null;

        lock (_keyframeLock) {
            _lastKeyframeVideoTime = videoTime;

            // Walking backwards lets RemoveAt drop entries without shifting ones not yet visited.
            for (int i = _keyframeWaiters.Count - 1; i >= 0; i--) {
                if (_keyframeWaiters[i].VideoTime <= videoTime) {
                    (released ??= []).Add(_keyframeWaiters[i].Done);
                    _keyframeWaiters.RemoveAt(i);
                }
            }
        }

        // Waiters are completed outside the lock.
        released?.ForEach(d => d.TrySetResult(true));
    }

    private DateTime GetSegmentStartTime(Sample sample) {
        using var actualBuffer = sample.Buffer;
        TimeSpan? runningTime = null;

        if (actualBuffer != null) {
            var pts = actualBuffer.Pts;
            // The PTS is mapped to running time through the sample's segment; if this yields null,
            // the estimates below apply.
            runningTime = sample.Segment.ToRunningTime(Format.Time, pts).ToTimeSpan();
        } else {
            _eventSource.Warning("Buffer is null in GetSegmentStartTime");
        }

        if (runningTime == null) {
            // Estimate if buffer is not available
            var now = DateTime.Now;
            // Estimates from the previous segment, for example 120 s of running time plus 60.5 s
            // of wall time since that call gives 180.5 s.
            if (_lastFormatLocationTime != DateTime.MinValue && _previousRunningTime != TimeSpan.Zero) {
                var timeSinceLastFormatLocation = now - _lastFormatLocationTime;
                runningTime = _previousRunningTime + timeSinceLastFormatLocation;
                _eventSource.Warning(
                    "Running time unavailable, estimated from last running time: {0}",
                    new { runningTime, now, _previousRunningTime, timeSinceLastFormatLocation });
            } else {
                // Final fallback: estimate from play start time
                runningTime = now - _playback.PlayingStartTime;
                _eventSource.Warning(
                    "Running time unavailable and no previous format-location time to estimate from - using DateTime.Now to estimate: {0}",
                    new { runningTime, now, _playback.PlayingStartTime });
            }
        }

        var actualSegmentStartTime = _playback.PlayingStartTime + runningTime.Value;
        // Updated on every call, including estimated ones, so the next estimate builds on this
        // one.
        _lastFormatLocationTime = DateTime.Now;
        _previousRunningTime = runningTime.Value;

        return actualSegmentStartTime;
    }

    public async ValueTask DisposeAsync() {
        // Unsubscribing first stops a late tee event from starting a new recording during
        // teardown.
        _eventSource.OnVideoTeeCreated -= EventSource_OnVideoTeeCreated;

        List<TaskCompletionSource<bool>> stranded;

        lock (_keyframeLock) {
            // Setting _disposed under the lock while taking the snapshot ensures every pending
            // waiter is either captured here or refused by WaitForRecordedAsync.
            _disposed = true;
            stranded = _keyframeWaiters.Select(w => w.Done).ToList();
            _keyframeWaiters.Clear();
        }

        // Stranded waiters are released with false outside the lock.
        stranded.ForEach(d => d.TrySetResult(false));

        // Detaches the remote tap only if this recorder is its owner.
        _playback.EncodedVideoTap?.Detach(this);
        await _playback.DisposeElementGroup(_continuousRecordingElements, false);
        await _playback.DisposeElementGroup(_continuousAudioElements, false);
        _cleanupRegistration?.Dispose();
    }

    #endregion
}

internal static class DvrRecorderHelper {
    /// <summary>
    /// Lists all valid segment files in <paramref name="dvrDir"/>.
    /// </summary>
    public static List<TsFile> ListTsFiles(
        string dvrDir,
        TimeSpan segmentDuration) {
        try {
            if (!Directory.Exists(dvrDir))
                return [];

            // Only names matching seg_*.mkv are considered; other files in the directory are
            // ignored.
            var entries = Directory.EnumerateFiles(dvrDir, "seg_*.mkv");

            List<TsFile> files = [];
            foreach (var filePath in entries) {
                // Files whose names TsFile.Parse rejects are skipped.
                if (TsFile.Parse(filePath, segmentDuration, out var file) && file != null)
                    files.Add(file);
            }

            return files;
        } catch {
            // Return empty list on any exception
        }

        // Reached after any exception, such as a directory removed mid-enumeration; callers then
        // see an empty list.
        return [];
    }
}

internal sealed class DvrSegmentCleanupService : IDisposable {
    /// <summary>
    /// Lazy creation builds the service on the first Instance access, which is also when its timer
    /// starts.
    /// </summary>
    private static readonly Lazy<DvrSegmentCleanupService> _instance =
        new(() => new DvrSegmentCleanupService());
    public static DvrSegmentCleanupService Instance => _instance.Value;

    private readonly Lock _lock = new();
    private readonly List<DvrCleanupRegistration> _registrations = [];
    private readonly Timer _timer;
    private static readonly TimeSpan _cleanupInterval = TimeSpan.FromMinutes(10);

    private DvrSegmentCleanupService() {
        // A one-shot timer is re-armed in OnTimer's finally block, so passes never overlap and a
        // slow pass delays the next one.
        _timer = new Timer(OnTimer, null, _cleanupInterval, Timeout.InfiniteTimeSpan);
    }

    public DvrCleanupRegistration Register(DvrCleanupRegistration registration) {
        using (_lock.EnterScope()) {
            _registrations.Add(registration);
        }

        return registration;
    }

    internal void Unregister(DvrCleanupRegistration registration) {
        using (_lock.EnterScope()) {
            _registrations.Remove(registration);
        }
    }

    /// <summary>
    /// Used both by the timer and directly at recording start. A failed delete is logged and the
    /// loop continues; the outer catch covers failures while taking the expired-file list.
    /// </summary>
    public void Cleanup(DvrCleanupRegistration registration) {
        try {
            foreach (var file in registration.TakeExpiredFiles()) {
                string fullPath = Path.Combine(registration.SegmentDir, file.FileName);
                try {
                    if (File.Exists(fullPath))
                        File.Delete(fullPath);
                } catch (Exception ex) {
                    registration.EventSource.Error("Failed to delete old segment file {0}: {1}", file.FileName, ex.Message);
                }
            }
        } catch (Exception ex) {
            registration.EventSource.Error("Failed to remove old segment files: {0}", ex.Message);
        }
    }

    private void OnTimer(object? state) {
        try {
            List<DvrCleanupRegistration> registrations;
            using (_lock.EnterScope()) {
                // A snapshot taken under the lock lets file deletion run without blocking Register
                // or Unregister.
                registrations = _registrations.ToList();
            }

            foreach (var registration in registrations) {
                Cleanup(registration);
            }
        } finally {
            // Re-armed even when a pass throws, so cleanup keeps running.
            _timer.Change(_cleanupInterval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Stops the timer; there is one shared instance for the whole process.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
