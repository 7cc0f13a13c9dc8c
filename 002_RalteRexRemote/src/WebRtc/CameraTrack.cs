using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Remote.Native;
using NLog;

namespace RalteRex.Remote.WebRtc;

/// <summary>
/// One camera's video, held on until the phone has the track so nothing is played nobody can
/// hear, then replayed from the cached keyframe and kept paced.
/// </summary>
internal sealed class CameraTrack : IEncodedVideoSubscriber, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public int PayloadType { get; }
    public Guid CameraId { get; }
    public string? Mid { get; set; }
    public TrackMode Mode { get; }

    /// <summary>Transcoded rather than held on: re-encoded down to the phone's link</summary>
    public bool IsTranscoded => TrackFormat.IsTranscoded(Mode);

    /// <summary>The current pacing cushion, in milliseconds</summary>
    public int CushionMs => (int)(Interlocked.Read(ref _cushionNs) / 1_000_000);
    public int ReplayedFrames { get; private set; }

    /// <summary>On the GPU rather than the CPU</summary>
    public bool Hardware { get; }
    public IntPtr BranchBin => _branch.Bin;

    /// <summary>
    /// The mid the transceiver was <i>actually</i> assigned, as the peer reports it
    /// </summary>
    public string? TransceiverMid => _peer.MidOf(_branch);

    /// <summary>Dimensions of the video actually seen, 0 until the first frame</summary>
    public int SourceWidth { get; private set; }
    public int SourceHeight { get; private set; }

    /// <summary>Dimensions the pipeline last asked for, 0 before any has been applied</summary>
    public (int Width, int Height) OutputSize => (_applied.Width, _applied.Height);

    /// <summary>Bytes the network has taken from this track</summary>
    public long BytesSent => Interlocked.Read(ref _bytesSent);

    /// <summary>Picks the starting bitrate and tier of a transcoding track from the source height</summary>
    public Func<int, (int Kbps, QualityTier Tier)>? InitialQuality { get; set; }

    public CameraTrack(WebRtcPeer peer, Guid cameraId, int payloadType, TrackMode mode)
    {
        _peer = peer;
        CameraId = cameraId;
        PayloadType = payloadType;
        Mode = mode;
        Hardware = IsTranscoded && TrackFormat.HardwareAvailable(mode);
        _branch = peer.AddSendBranch(TrackFormat.Pipeline(mode, payloadType, Hardware));
        // A copied stream is held until BeginPlayback. A transcoding track is never held, and gets
        // a keyframe from its encoder instead.
        _held = !IsTranscoded;
        _appsrc = _branch.GetElement("src");
        _pace = _branch.GetElement("pace");
        SetCushion(MinCushionNs);

        var rtp = _branch.GetElement("rtp");
        // The probe sits on the payloader's source pad, so it counts and timestamps RTP packets as
        // they leave.
        _capsfilterSrc = RalteRex.Remote.Native.WebRtcNative.gst_element_get_static_pad(rtp, "src");
        RalteRex.Remote.Native.WebRtcNative.gst_object_unref(rtp);

        // The probe gets this id rather than a pointer to the object, and looks the track up in
        // Counting. A callback that fires after Dispose then finds nothing instead of touching a
        // freed track.
        _id = (IntPtr)Interlocked.Increment(ref _nextId);
        lock (Counting)
            Counting[_id] = this;
        RalteRex.Remote.Native.WebRtcNative.gst_pad_add_probe(_capsfilterSrc, ProbeBuffer | ProbeBufferList,
            Marshal.GetFunctionPointerForDelegate(CountProbe), _id, IntPtr.Zero);
    }

    /// <summary>
    /// True when the tier needs a larger output than the one a transcoding track first ran at.
    /// </summary>
    public bool OutgrowsDecoder(QualityTier tier)
    {
        if (!IsTranscoded || _first.Width <= 0)
            return false;

        var (w, h) = SizeFor(tier);
        return w > _first.Width || h > _first.Height;
    }

    private (int, int) SizeFor(QualityTier tier)
    {
        // Software encoding is capped at 720p
        var asked = Hardware || tier.Height <= 720
            ? tier
            : BitrateController.Tiers.First(t => t.Height <= 720);
        return BitrateController.OutputSize(SourceWidth, SourceHeight, asked);
    }

    public void ApplyBitrate(int kbps)
    {
        using (_lock.EnterScope())
            ApplyQualityLocked(kbps, null);
    }

    public void ApplyQuality(int kbps, QualityTier? tier)
    {
        using (_lock.EnterScope())
            ApplyQualityLocked(kbps, tier);
    }

    private void ApplyQualityLocked(int kbps, QualityTier? tier)
    {
        if (!IsTranscoded || Volatile.Read(ref _disposed) != 0)
            return;

        var (w, h) = tier is not null ? SizeFor(tier) : (0, 0);

        if (_applied.Kbps != kbps)
        {
            var enc = _branch.GetElement("enc");
            if (enc != IntPtr.Zero)
            {
                // The hardware encoder takes kbps while the software one takes bit/s. Both receive
                // the same kbps value, scaled to suit.
                RalteRex.Remote.Native.WebRtcNative.g_object_set_int(enc, "bitrate", Hardware ? kbps : kbps * 1000, IntPtr.Zero);
                RalteRex.Remote.Native.WebRtcNative.gst_object_unref(enc);
            }
        }

        if (w > 0 && (w != _applied.Width || h != _applied.Height))
        {
            var size = _branch.GetElement("size");
            if (size != IntPtr.Zero)
            {
                var sizeCaps = RalteRex.Remote.Native.WebRtcNative.gst_caps_from_string(TrackFormat.SizeCaps(Hardware, w, h));
                RalteRex.Remote.Native.WebRtcNative.g_object_set_pointer(size, "caps", sizeCaps, IntPtr.Zero);
                RalteRex.Remote.Native.WebRtcNative.gst_mini_object_unref(sizeCaps);
                RalteRex.Remote.Native.WebRtcNative.gst_object_unref(size);
            }
        }

        // A call without a tier keeps the last size. _first records the first size ever applied,
        // which OutgrowsDecoder compares against.
        _applied = (kbps, w > 0 ? w : _applied.Width, w > 0 ? h : _applied.Height);
        if (_first.Width == 0 && w > 0)
            _first = (w, h);
    }

    // --- Cushion ---------------------------------------------------------------
    //
    // Frames can arrive late in bursts. The sink schedules the track a cushion behind its
    // timeline, grown from how late the source's frames were seen to be.

    /// <summary>
    /// How far behind the track's timeline the sink schedules it. Starts at
    /// <see cref="MinCushionNs"/> and is grown by <see cref="Pace"/>.
    /// </summary>
    private long _cushionNs;
    public const long MinCushionNs = 150_000_000;
    public const long MaxCushionNs = 6_000_000_000;
    private const long CushionMarginNs = 300_000_000;
    private readonly WebRtcPeer _peer;
    private readonly IntPtr _pace;

    private readonly SendBranch _branch;
    private readonly IntPtr _appsrc;
    private readonly IntPtr _capsfilterSrc;
    private IDisposable? _subscription;
    private readonly Lock _lock = new();
    private readonly CancellationTokenSource _cts = new();

    private bool _held = true;
    private bool _started;
    private long _offset;
    private ulong _lastOut;
    private long _rtpBase = -1;
    private int _disposed;

    private (int Kbps, int Width, int Height) _applied;
    private (int Width, int Height) _first;

    /// <summary>Cached GOP buffers being replayed, null once the track is live</summary>
    private Queue<IntPtr>? _replay;

    // Recently pushed timeline points, for mapping an audio timeline onto this track's
    // RTP timeline - the two tracks share none.
    //
    // 512 entries at 25 fps is 20 s.
    private readonly (ulong Src, long Dst)[] _sent = new (ulong, long)[512];
    private const ulong MatchToleranceNs = 2_000_000;
    private int _sentNext, _sentCount;

    /// <summary>How much faster than the frames' own timing the cached GOP is replayed</summary>
    private const double ReplaySpeed = 6;
    private const double ReplayMaxBitsPerSecond = 6_000_000;

    public long BuffersPushed;
    private long _bytesSent;

    private readonly IntPtr _id;
    private const int ProbeBuffer = 1 << 4, ProbeBufferList = 1 << 5;
    private static long _nextId;
    private static readonly Dictionary<IntPtr, CameraTrack> Counting = new();

    private delegate int ProbeCallback(IntPtr pad, IntPtr info, IntPtr ud);

    /// <summary>
    /// Counts what the network actually takes, and learns the RTP base from what passes.
    /// </summary>
    private static readonly ProbeCallback CountProbe = (pad, info, ud) =>
    {
        CameraTrack? self;
        lock (Counting)
            Counting.TryGetValue(ud, out self);
        // A probe can fire after Dispose has removed the track. Returning 1 (GST_PAD_PROBE_OK)
        // lets the data pass unchanged.
        if (self is null)
            return 1;

        var type = Marshal.ReadInt32(info);
        var bytes = 0L;
        var first = IntPtr.Zero;

        if ((type & ProbeBuffer) != 0)
        {
            var buffer = RalteRex.Remote.Native.WebRtcNative.gst_pad_probe_info_get_buffer(info);
            if (buffer != IntPtr.Zero)
            {
                bytes = (long)RalteRex.Remote.Native.WebRtcNative.gst_buffer_get_size(buffer);
                first = buffer;
            }
        }
        // A buffer list is only read when no single buffer was found. Its first buffer is enough
        // to learn the RTP base.
        if (first == IntPtr.Zero && (type & ProbeBufferList) != 0)
        {
            var list = RalteRex.Remote.Native.WebRtcNative.gst_pad_probe_info_get_buffer_list(info);
            if (list != IntPtr.Zero)
            {
                bytes = (long)RalteRex.Remote.Native.WebRtcNative.gst_buffer_list_calculate_size(list);
                first = RalteRex.Remote.Native.WebRtcNative.gst_buffer_list_get(list, 0);
            }
        }

        Interlocked.Add(ref self._bytesSent, bytes);

        if (first != IntPtr.Zero)
            self.LearnRtpBase(pad, first);
        return 1;
    };

    public void Start(EncodedVideoTap tap)
    {
        Log.Debug("[Remote] Track {0}: started, {1}{2}",
            Tag, Mode, IsTranscoded ? Hardware ? " on the GPU" : " on the CPU" : "");
        _subscription = tap.Subscribe(this);
    }

    /// <summary>
    /// Whether the camera's video has arrived, and so the track has caps.
    /// </summary>
    public bool HasCaps => RalteRex.Remote.Native.WebRtcNative.gst_pad_has_current_caps(_capsfilterSrc) != 0;

    /// <summary>
    /// Waits for caps.
    ///
    /// False on timeout or when it is an unsupported format, which the caller can report back
    /// rather than leaving the negotiation to time out.
    /// </summary>
    public async Task<bool> WaitForCapsAsync(TimeSpan timeout, CancellationToken ct)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            if (HasCaps)
                return true;
            if (UnsupportedFormat is not null)
                return false;
            await Task.Delay(50, ct);
        }
        return false;
    }

    /// <summary>
    /// What the camera is actually sending when it is not the media this track was built for;
    /// null otherwise.
    /// </summary>
    public string? UnsupportedFormat { get; private set; }

    public void OnCaps(IntPtr caps)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        var name = RalteRex.Remote.Native.WebRtcNative.PeekString(RalteRex.Remote.Native.WebRtcNative.gst_structure_get_name(
            RalteRex.Remote.Native.WebRtcNative.gst_caps_get_structure(caps, 0)));
        if (name != TrackFormat.InputMedia(Mode))
        {
            UnsupportedFormat = name switch
            {
                "video/x-h265" => "H265",
                "video/x-h264" => "H264",
                _              => name ?? "unknown",
            };
            Log.Info("[Remote] Track {0}: the camera sends {1}, not the {2} this track was built for",
                Tag, name, TrackFormat.InputMedia(Mode));
            return;
        }

        // The source dimensions arrive with the caps. Everything that depends on them is
        // done here rather than having a second thread poll for them
        var st = RalteRex.Remote.Native.WebRtcNative.gst_caps_get_structure(caps, 0);
        if (RalteRex.Remote.Native.WebRtcNative.gst_structure_get_int(st, "width", out var w) != 0 &&
            RalteRex.Remote.Native.WebRtcNative.gst_structure_get_int(st, "height", out var h) != 0)
        {
            SourceWidth = w;
            SourceHeight = h;

            if (IsTranscoded && InitialQuality is { } initialQuality)
            {
                using (_lock.EnterScope())
                {
                    // Only until a size has been applied
                    if (_applied.Width == 0)
                    {
                        var (initialKbps, initialTier) = initialQuality(h);
                        ApplyQualityLocked(initialKbps, initialTier);
                    }
                }
            }
        }
        // The caps are set even when the source dimensions are missing. Only unsupported media is
        // refused, by the return above.
        RalteRex.Remote.Native.WebRtcNative.gst_app_src_set_caps(_appsrc, caps);

        if (!_capsLogged)
        {
            _capsLogged = true;
            Log.Info("[Remote] Track {0}: source {1} {2}x{3}, caps after {4} ms",
                Tag, name, SourceWidth, SourceHeight, _age.ElapsedMilliseconds);
        }
    }
    private bool _capsLogged;

    /// <summary>Starts the client from the cached GOP</summary>
    public void OnRecentGop(IReadOnlyList<IntPtr> buffers)
    {
        if (buffers.Count == 0 || Volatile.Read(ref _disposed) != 0 || UnsupportedFormat is not null)
            return;

        using (_lock.EnterScope())
        {
            // Each cached buffer gets its own reference, so the caller's list may be freed.
            // ReplayAsync or Dispose releases every entry. The extra 64 slots leave room for live
            // frames that queue behind the replay.
            _replay = new Queue<IntPtr>(buffers.Count + 64);
            foreach (var b in buffers)
                _replay.Enqueue(RalteRex.Remote.Native.WebRtcNative.gst_mini_object_ref(b));
            ReplayedFrames = buffers.Count;
            Log.Debug("[Remote] Track {0}: starting from the cached GOP ({1} frames)", Tag, buffers.Count);

            // While the track is held, only the first cached frame is pushed, so the pipeline gets
            // caps and a keyframe early. The rest waits in _replay until BeginPlayback starts
            // ReplayAsync.
            if (_held)
                PushReplayed(buffers[0]);
        }

        // When the phone already has the track, the replay starts at once. ReplayAsync takes the
        // lock itself, so it is started after the lock is released.
        if (!_held)
            _ = Task.Run(ReplayAsync);
    }

    /// <summary>
    /// Turns playback on now that the client has the track.
    /// </summary>
    public void BeginPlayback()
    {
        Log.Debug("[Remote] Track {0}: phone has the track (mid {1}) after {2} ms, {3} frame(s) queued",
            Tag, Mid, _age.ElapsedMilliseconds, QueuedFrames);

        // A transcoding track starts the phone on a fresh keyframe
        if (IsTranscoded)
        {
            RequestKeyframe();
            return;
        }

        using (_lock.EnterScope())
        {
            // This runs only once. A second call, or a call after the live handover, does nothing.
            if (!_held)
                return;
            _held = false;
            if (_replay is null)
                return;
        }
        _ = Task.Run(ReplayAsync);
    }

    /// <summary>What is still queued for playback, for the log: zero means the replay had time to finish</summary>
    private int QueuedFrames
    {
        get
        {
            using (_lock.EnterScope())
                return _replay?.Count ?? 0;
        }
    }

    private async Task ReplayAsync()
    {
        // The GOP arrived all at once; pushed back to back, the phone's queue overruns.
        // Pacing by the frames' own timestamps, sped up by ReplaySpeed, lets it catch up
        // without a burst.
        var clock = Stopwatch.StartNew();
        double due = 0;
        ulong prevT = ulong.MaxValue;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
            IntPtr buffer;
            using (_lock.EnterScope())
            {
                // _replay becomes null once replay catches up or on Dispose. Either way the loop
                // ends without pushing.
                if (_replay is null || Volatile.Read(ref _disposed) != 0)
                    return;
                if (!_replay.TryDequeue(out buffer))
                {
                    // Caught up: from here on, live buffers go straight through
                    _replay = null;
                    Log.Debug("[Remote] Track {0}: replay caught up with live in {1} ms", Tag, clock.ElapsedMilliseconds);
                    return;
                }
            }
            try
            {
                var t = TimeOf(buffer);

                // The stream rate, with transients removed: a burst cannot blow the wall clock
                // ahead, and each gap is capped for a freeze.
                if (prevT != ulong.MaxValue && t != ulong.MaxValue && t > prevT)
                    due += Math.Min((t - prevT) / 1e6, 1000) / ReplaySpeed;
                prevT = t;

                var wait = due - clock.Elapsed.TotalMilliseconds;
                // Waits under 15 ms are skipped, since Task.Delay can't time them finely. Frames
                // that come due close together go out back to back.
                if (wait > 15)
                    await Task.Delay(TimeSpan.FromMilliseconds(wait), _cts.Token);

                using (_lock.EnterScope())
                {
                    if (Volatile.Read(ref _disposed) != 0)
                        return;
                    PushReplayed(buffer);
                }

                // A copied stream is also limited by size: a 75 KB frame adds 100 ms at 6 Mbit/s.
                // A large keyframe therefore can't burst ahead of the phone's link.
                if (!IsTranscoded)
                    due += (long)(RalteRex.Remote.Native.WebRtcNative.gst_buffer_get_size(buffer) * 8ul) / ReplayMaxBitsPerSecond * 1000;
            }
            finally
            {
                // Every dequeued entry has its own reference, which is released here even when the
                // push is skipped or the delay is cancelled.
                RalteRex.Remote.Native.WebRtcNative.gst_mini_object_unref(buffer);
            }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void PushReplayed(IntPtr buffer)
    {
        // With no running time yet (the pipeline isn't playing), the frame is dropped without
        // being pushed. The caller still releases its own reference.
        if (RalteRex.Remote.Native.WebRtcNative.RunningTime(_peer.Pipeline) is { } now)
        {
        // The buffer's PTS and DTS are read from their fixed struct offsets (72 and 80), and a
        // value of ulong.MaxValue means the time is unset.
        var rawPts = (ulong)Marshal.ReadInt64(buffer, 72);
        var rawDts = (ulong)Marshal.ReadInt64(buffer, 80);
        var src = rawDts != ulong.MaxValue ? rawDts : rawPts; // replayed GOPs carry DTS
        if (src == ulong.MaxValue)
            return;

        // Place the frame at the pipeline's running time, but always at least 1 ms past
        // what was already pushed.
        var target = Math.Max((long)now, _started ? (long)_lastOut + 1_000_000 : 0);
        // The offset is recomputed for every replayed frame. Live frames later reuse the last one,
        // so the handover from replay to live carries on without a jump.
        _offset = target - (long)src;
        _started = true;
        Push(buffer, rawPts, rawDts, src);
        }
    }

    /// <summary>
    /// Asks the encoder for a keyframe.
    /// </summary>
    private void RequestKeyframe()
    {
        var enc = _branch.GetElement("enc");
        if (enc == IntPtr.Zero)
            return;
        var pad = RalteRex.Remote.Native.WebRtcNative.gst_element_get_static_pad(enc, "src");
        RalteRex.Remote.Native.WebRtcNative.gst_object_unref(enc);
        if (pad == IntPtr.Zero)
            return;

        var ev = RalteRex.Remote.Native.WebRtcNative.gst_video_event_new_upstream_force_key_unit(ulong.MaxValue, true, 0);
        RalteRex.Remote.Native.WebRtcNative.gst_pad_send_event(pad, ev);
        RalteRex.Remote.Native.WebRtcNative.gst_object_unref(pad);
    }

    /// <summary>
    /// A frame's DTS, or its PTS where it has none (GST_BUFFER_PTS/DTS at offsets 72/80), so
    /// this works on live and replayed buffers alike.
    /// </summary>
    private static ulong TimeOf(IntPtr buffer)
    {
        var dts = (ulong)Marshal.ReadInt64(buffer, 80);
        if (dts != ulong.MaxValue)
            return dts;
        return (ulong)Marshal.ReadInt64(buffer, 72);
    }

    public void OnBuffer(IntPtr buffer)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // Nothing is forwarded from a camera whose format this track cannot take
        if (UnsupportedFormat is not null)
            return;

        // GST_BUFFER_FLAG_DELTA_UNIT unset: safe re-sync point either way for H.264/H.265
        var key = (Marshal.ReadInt32(buffer, 16) & (1 << 13)) == 0;
        var rawPts = (ulong)Marshal.ReadInt64(buffer, 72);
        var rawDts = (ulong)Marshal.ReadInt64(buffer, 80);
        var t = rawDts != ulong.MaxValue ? rawDts : rawPts;
        if (t == ulong.MaxValue)
            return;

        using (_lock.EnterScope())
        {
            // While the cached GOP is still being replayed, live frames queue behind it
            if (_replay is not null)
            {
                _replay.Enqueue(RalteRex.Remote.Native.WebRtcNative.gst_mini_object_ref(buffer));
                return;
            }

            if (_held)
            {
                // A held track with no cached GOP waits for a keyframe, because the phone can't
                // decode from a delta frame.
                if (!key)
                    return;
                Log.Debug("[Remote] Track {0}: no cached GOP, first keyframe after {1} ms",
                    Tag, _age.ElapsedMilliseconds);
                // This keyframe becomes a one-entry replay so that BeginPlayback has something to
                // start from. Later live frames queue behind it.
                _replay = new Queue<IntPtr>();
                _replay.Enqueue(RalteRex.Remote.Native.WebRtcNative.gst_mini_object_ref(buffer));
                PushReplayed(buffer);
                return;
            }

            // Live frames anchor at a keyframe onto the pipeline's running time
            if (!_started)
            {
                // The first live frame after replay, or after a re-anchor, must be a keyframe and
                // needs a running time. Until then frames are dropped.
                if (!key || !Anchor(t))
                    return;
                _started = true;
            }
            else
            {
                // A jump of more than a second back or five ahead re-anchors at the next keyframe
                var target = (long)t + _offset;
                // _lastOut is unsigned. Within the first second of running time, the subtraction
                // wraps to a huge value, which the cast to long turns negative, so the lower bound
                // stops applying.
                if (target < (long)(_lastOut - 1_000_000_000UL) || target > (long)(_lastOut + 5_000_000_000UL))
                {
                    Log.Info("[Remote] Track {0}: camera timeline jumped {1} ms - re-anchoring at the next keyframe",
                        Tag, (target - (long)_lastOut) / 1_000_000);
                    _started = false;
                    // The frame that shows the jump is anchored right away if it is a keyframe.
                    // Otherwise frames are dropped until the next one arrives.
                    if (!key || !Anchor(t))
                        return;
                    _started = true;
                }
            }

            Pace(t);
            Push(buffer, rawPts, rawDts, t);
        }
    }

    /// <summary>
    /// Grows the cushion when a frame arrives within 100 ms of it or later, to how late the
    /// frame was plus a margin, up to <see cref="MaxCushionNs"/>. It never shrinks.
    /// </summary>
    private void Pace(ulong t)
    {
        if (RalteRex.Remote.Native.WebRtcNative.RunningTime(_peer.Pipeline) is { } rt)
        {
            var behind = (long)rt - ((long)t + _offset);
            var current = Interlocked.Read(ref _cushionNs);
            // A frame that is more than 100 ms inside the cushion leaves it unchanged. The cushion
            // only grows. For example, a frame 400 ms late against a 150 ms cushion sets it to 700
            // ms.
            if (behind <= current - 100_000_000 || current >= MaxCushionNs)
                return;

            var wanted = Math.Min(MaxCushionNs, behind + CushionMarginNs);
            SetCushion(wanted);
            Log.Info("[Remote] Track {0}: frames arrive up to {1} ms late (bursty source), pacing cushion {2} -> {3} ms",
                Tag, behind / 1_000_000, current / 1_000_000, wanted / 1_000_000);
        }
    }

    private void SetCushion(long ns)
    {
        Interlocked.Exchange(ref _cushionNs, ns);
        if (_pace != IntPtr.Zero)
            RalteRex.Remote.Native.WebRtcNative.g_object_set_int64(_pace, "ts-offset", ns, IntPtr.Zero);
    }

    private void Push(IntPtr buffer, ulong pts, ulong dts, ulong t)
    {
        // The flags copy the buffer's flags, timestamps, metadata and memory. The memory is
        // referenced, not duplicated, so the camera's own buffer keeps its timestamps while the
        // copy gets new ones.
        var copy = RalteRex.Remote.Native.WebRtcNative.gst_buffer_copy_region(buffer, (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3), unchecked((UIntPtr)0), -1);
        if (copy == IntPtr.Zero)
            return;
        if (pts != ulong.MaxValue)
            Marshal.WriteInt64(copy, 72, (long)pts + _offset);
        if (dts != ulong.MaxValue)
            Marshal.WriteInt64(copy, 80, (long)dts + _offset);
        // t is the time actually used for the frame (DTS if present, else PTS). The jump check and
        // the replay spacing both compare against this value.
        _lastOut = t + (ulong)_offset;
        if (pts != ulong.MaxValue)
        {
            // Only frames with a PTS are recorded, keyed by the camera's PTS, so RtpTimestampFor
            // can match the camera's own presentation times. The ring overwrites its oldest entry
            // once full.
            _sent[_sentNext] = (pts, (long)pts + _offset);
            _sentNext = (_sentNext + 1) % _sent.Length;
            _sentCount = Math.Min(_sentCount + 1, _sent.Length);
        }

        RalteRex.Remote.Native.WebRtcNative.gst_app_src_push_buffer(_appsrc, copy);
        Interlocked.Increment(ref BuffersPushed);
    }

    /// <summary>
    /// The RTP timestamp the client receives for the camera's own <paramref name="cameraPts"/>,
    /// when a frame that close was recently sent and the RTP base is known; null otherwise.
    /// </summary>
    public uint? RtpTimestampFor(ulong cameraPts)
    {
        using (_lock.EnterScope())
        {
            long? best = null;
            var bestDiff = MatchToleranceNs + 1;
            for (var i = 0; i < _sentCount; i++)
            {
                // The search walks from the newest entry backwards. A tie keeps the newer match,
                // because only a strictly smaller difference replaces it.
                var (src, dst) = _sent[(_sentNext - 1 - i + _sent.Length) % _sent.Length];
                var diff = src > cameraPts ? src - cameraPts : cameraPts - src;
                if (diff < bestDiff)
                {
                    best = dst;
                    bestDiff = diff;
                    if (diff == 0)
                        break; // exact, and nothing newer can be nearer
                }
            }

            var rtp = Volatile.Read(ref _rtpBase);
            // A negative output time, or an RTP base not yet learned (still -1), gives null rather
            // than a wrong timestamp.
            return best is { } b and >= 0 && rtp >= 0
                ? (uint)rtp + ToRtpTicks((ulong)b)
                : null;
        }
    }

    /// <summary>Nanoseconds on the 90 kHz RTP clock</summary>
    private static uint ToRtpTicks(ulong ns) => (uint)(ulong)((UInt128)ns * 90000UL / 1_000_000_000UL);

    /// <summary>
    /// Learns the RTP timestamp base from a packet on its way out: its RTP timestamp less its
    /// running time on the RTP clock.
    /// </summary>
    private void LearnRtpBase(IntPtr pad, IntPtr firstBuffer)
    {
        var t = (ulong)Marshal.ReadInt64(firstBuffer, 72);
        if (t == ulong.MaxValue)
            return;

        // The RTP timestamp sits at bytes 4 to 7 of the packet header. It is read as a raw
        // native-order uint32 and must return exactly 4 bytes.
        var rtp = RalteRex.Remote.Native.WebRtcNative.gst_buffer_extract_uint(firstBuffer, (UIntPtr)4, out var bigEndian, (UIntPtr)4);
        if ((nint)rtp != 4)
            return;

        var ev = RalteRex.Remote.Native.WebRtcNative.gst_pad_get_sticky_event(pad, 17934 /* GST_EVENT_SEGMENT */, 0);
        if (ev == IntPtr.Zero)
            return;
        try
        {
            // The packet's PTS is converted to running time using the pad's current segment, so
            // the base and the pushed timeline are measured on the same clock.
            RalteRex.Remote.Native.WebRtcNative.gst_event_parse_segment(ev, out var segment);
            t = RalteRex.Remote.Native.WebRtcNative.gst_segment_to_running_time(segment, 3 /* GST_FORMAT_TIME */, t);
        }
        finally
        {
            RalteRex.Remote.Native.WebRtcNative.gst_mini_object_unref(ev);
        }
        if (t == ulong.MaxValue)
            return;

        var value = BinaryPrimitives.ReverseEndianness(bigEndian);
        // The base is the packet's RTP timestamp minus its running time in 90 kHz ticks. The
        // subtraction wraps in uint, and the result is stored as a non-negative long, so -1 still
        // means "not learned".
        Volatile.Write(ref _rtpBase, (long)(value - ToRtpTicks(t)));
    }

    private readonly Stopwatch _age = Stopwatch.StartNew();
    private string Tag => $"{CameraId.ToString("N")[..8]}/pt{PayloadType}";

    private bool Anchor(ulong cameraTime)
    {
        if (RalteRex.Remote.Native.WebRtcNative.RunningTime(_peer.Pipeline) is not { } rt)
            return false;
        _offset = (long)rt - (long)cameraTime;
        _lastOut = rt;
        return true;
    }

    public void Dispose()
    {
        // The exchange makes Dispose run only once. Every other entry point checks _disposed and
        // stops pushing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Log.Debug("[Remote] Track {0}: closed after {1:F0} s, {2} frames pushed, {3} KB sent",
            Tag, _age.Elapsed.TotalSeconds, Interlocked.Read(ref BuffersPushed), BytesSent / 1024);
        // The track is removed from Counting first, so probes still in flight stop finding it
        // before the pads are released.
        lock (Counting)
            Counting.Remove(_id);
        _subscription?.Dispose();
        // Cancelling wakes a replay that is waiting in its delay. Under the lock it then sees
        // _disposed and exits.
        _cts.Cancel();

        using (_lock.EnterScope())
        {
            if (_replay is not null)
                foreach (var b in _replay)
                    RalteRex.Remote.Native.WebRtcNative.gst_mini_object_unref(b);
            _replay = null;
        }

        _peer.RemoveSendBranch(_branch);
        RalteRex.Remote.Native.WebRtcNative.gst_object_unref(_capsfilterSrc);
        RalteRex.Remote.Native.WebRtcNative.gst_object_unref(_appsrc);
        if (_pace != IntPtr.Zero)
            RalteRex.Remote.Native.WebRtcNative.gst_object_unref(_pace);
    }
}
