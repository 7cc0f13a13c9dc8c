using System.Drawing;
using RalteRex.Common.Models;
using RalteRex.Gstreamer.DvrRecording;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Stats;
using Gst;
using State = Gst.State;
using Task = System.Threading.Tasks.Task;

namespace RalteRex.Gstreamer.Playbacks;

public abstract class GstPlaybackBase : IAsyncDisposable
{
    static readonly TimeSpan StreamGapThreshold = TimeSpan.FromMilliseconds(500);
    static readonly TimeSpan StreamGapIgnoreAbove = TimeSpan.FromSeconds(30);
    static readonly TimeSpan EosSendTimeout = TimeSpan.FromSeconds(2);

    int _disposed;

    protected readonly Pipeline _pipeline;
    protected readonly IGstreamerBackend _backend;
    protected readonly GstStreamEventSource _eventSource;
    private int _volume;

    List<LinkedElements> _elementGroups = new List<LinkedElements>();
    private readonly SemaphoreSlim _teardownLock = new SemaphoreSlim(1, 1);
    protected GstEvents? _events;
    private bool _isRecording;
    protected readonly EncoderFactory _encoderFactory;
    private DateTime _playingStartTime;
    private readonly IVideoViewProvider _videoViewProvider;

    public abstract PlaybackType PlaybackType { get; }

    public abstract Task Start();

    protected abstract void OnDisposing();

    public PlaybackCapabilities Capabilities { get; } = new PlaybackCapabilities();

    public GstPlaybackBase(string pipelineName, IGstreamerBackend backend, GstStreamEventSource eventSource, IVideoViewProvider videoViewProvider)
    {
        _pipeline = new Pipeline(pipelineName);
        // The pipeline is given a system clock when it is built, before any element is added to
        // it.
        _pipeline.SetClock(Gst.SystemClock.Obtain());
        _backend = backend;
        _eventSource = eventSource;
        _videoViewProvider = videoViewProvider;
        _encoderFactory = new EncoderFactory();
        Stats = new PlaybackStats(eventSource);
        Common.Helpers.LiveObjectCounters.Created(nameof(GstPlaybackBase));

        _eventSource.OnStateChanged += OnStateChanged;
        _pipeline.DeepElementAdded += OnDeepElementAdded;
    }

    private bool _wasPlayingStartUpdated;

    private void OnStateChanged(object? sender, GstStateChangeArgs e)
    {
        // Only the first transition to Playing is recorded. Later pause/resume cycles keep the
        // original start time.
        if (e.NewState == State.Playing && !_wasPlayingStartUpdated)
        {
            _wasPlayingStartUpdated = true;
            _playingStartTime = DateTime.Now;
            // Reset on pipeline start so the new pipeline is not reported as already behind.
            Interlocked.Exchange(ref _lastFrameTimeTicks, DateTime.MinValue.Ticks);
            var streamTime = _pipeline.StreamTime.ToTimeSpan();
            _eventSource.Info("Pipeline started playing at {0}, pipeline stream time: {1}", _playingStartTime, streamTime);
        }
    }

    internal bool TryHandleNeedContext(IntPtr sourceElement, string contextType)
    {
        // Only the D3D11 device context is handled; the shared provider applies it to the requesting element.
        if (!string.Equals(contextType, "gst.d3d11.device.handle", StringComparison.Ordinal))
            return false;

        _videoViewProvider.ApplyContext(sourceElement, _pipeline.Name);
        return true;
    }
    public DateTime PlayingStartTime => _playingStartTime;

    // Wall-clock time of the most recently delivered frame.
    private long _lastFrameTimeTicks = DateTime.MinValue.Ticks;
    public DateTime LastFrameTime => new(Interlocked.Read(ref _lastFrameTimeTicks));

    /// <summary>
    /// Marks "a frame was delivered just now". Measures the gap since the previous frame - on a live source a gap of
    /// at least <see cref="StreamGapThreshold"/> and below <see cref="StreamGapIgnoreAbove"/> is logged as a
    /// <b>stream gap</b> warning.
    /// </summary>
    internal void ReportFrameDelivered()
    {
        var now = DateTime.Now;
        // The exchange stores the new time and returns the previous one atomically, so concurrent
        // deliveries each measure against a distinct predecessor.
        var previousTicks = Interlocked.Exchange(ref _lastFrameTimeTicks, now.Ticks);
        // The first frame after a reset has no predecessor, so no gap is measured for it.
        if (previousTicks != DateTime.MinValue.Ticks && IsLiveSource)
        {
            var gap = now - new DateTime(previousTicks);
            // Only gaps from 500 ms up to just under 30 s are reported. For example, 700 ms is
            // logged, while 45 s is treated as a stall or restart rather than a gap.
            if (gap >= StreamGapThreshold && gap < StreamGapIgnoreAbove)
                _eventSource.Warning("Stream gap: no frames for {0} ms", (long)gap.TotalMilliseconds);
        }
        _eventSource.NotifyFrameReceived();
    }

    /// <summary>True for the live source kinds where a delivery gap is a connection problem, false otherwise.</summary>
    private bool IsLiveSource => PlaybackType switch
    {
        PlaybackType.Rtsp or PlaybackType.M3U or PlaybackType.Usb => true,
        _ => false
    };

    public PlaybackStats Stats { get; }

    internal IGstreamerBackend Backend => _backend;

    /// <summary>Per-frame age through the app's own queue, when the playback runs one. Pass-throughs leave it null.</summary>
    internal FrameDelayTracker? FrameDelay { get; private protected set; }

    /// <summary>The latest measured in-app delay, or null when the playback has no such queue.</summary>
    public InAppDelay? InAppDelay => FrameDelay?.Latest;

    /// <summary>The underlying pipeline, for structural inspection.</summary>
    internal Pipeline Pipeline => _pipeline;

    /// <summary>The pipeline as Graphviz .dot source, for diagnostics/inspection.</summary>
    public string GetPipelineDotData()
    {
        return Debug.BinToDotData(_pipeline, DebugGraphDetails.All);
    }

    /// <summary>
    /// The pipeline's current running time, in nanoseconds - 0 while the pipeline has no clock or base time.
    /// It reads the element's clock and base time directly, the same arithmetic
    /// gst_element_get_current_running_time() does.
    /// </summary>
    internal ulong GetPipelineRunningTime()
    {
        // gst_element_get_clock returns a new reference (or null), which is released in the
        // finally block.
        var clock = GstNativeMethods.gst_element_get_clock(_pipeline.Handle);
        if (clock == IntPtr.Zero)
            return 0;

        try
        {
            var now = GstNativeMethods.gst_clock_get_time(clock);
            var baseTime = GstNativeMethods.gst_element_get_base_time(_pipeline.Handle);
            // Without a base time, or with a clock behind it, the running time is 0. For example,
            // clock 5_000_000_000 ns and base 3_000_000_000 ns give 2_000_000_000 ns, which is 2
            // s.
            return baseTime != 0 && now >= baseTime ? now - baseTime : 0;
        }
        finally
        {
            GstNativeMethods.gst_object_unref(clock);
        }
    }

    #region Live ts-align reconnect offset

    // Shared offset for reconnect live alignment.
    private readonly object _reconnectTsOffsetLock = new();
    private long? _reconnectTsOffsetNs;
    private long _reconnectTsOffsetGeneration;

    internal long ReconnectTsOffsetGeneration => Interlocked.Read(ref _reconnectTsOffsetGeneration);

    /// <summary>
    /// Clears the shared reconnect offset. The caller must pass the generation observed when the offset was
    /// obtained; if another caller has already invalidated that generation, this reset is a no-op.
    /// </summary>
    internal void InvalidateSharedReconnectTsOffset(long observedGeneration)
    {
        lock (_reconnectTsOffsetLock)
        {
            // This is a stale reset: the offset was already cleared and re-measured under a newer
            // generation, so clearing it would discard a valid offset.
            if (observedGeneration != _reconnectTsOffsetGeneration)
                return;
            _reconnectTsOffsetNs = null;
            // Bumping the generation makes any holder of the old generation unable to clear the
            // next offset.
            Interlocked.Increment(ref _reconnectTsOffsetGeneration);
        }
    }

    internal long GetSharedReconnectTsOffsetNs(TimeSpan firstBufferRunningTime, TimeSpan maxOffset, out long generation)
    {
        lock (_reconnectTsOffsetLock)
        {
            // The generation is captured under the same lock as the offset, so the caller's later
            // invalidate matches exactly the offset it received.
            generation = _reconnectTsOffsetGeneration;
            if (_reconnectTsOffsetNs.HasValue)
                return _reconnectTsOffsetNs.Value;

            long offsetNs = 0;
            // Measure how far the first post-reconnect buffer is behind the pipeline running time.
            if (GetPipelineRunningTime().ToTimeSpan() is { } currentRunningTime && currentRunningTime > firstBufferRunningTime)
            {
                var measuredLate = currentRunningTime - firstBufferRunningTime;
                // The lateness is capped at maxOffset. For example, a measured 3 s with a 1 s cap
                // gives an offset of 1 s, while a measured 0.4 s gives 0.4 s.
                var alignmentLate = measuredLate < maxOffset ? measuredLate : maxOffset;
                offsetNs = (long)alignmentLate.TotalNanoseconds;
                _eventSource.Info("Live ts-align (shared, gen {3}): offset {0:g} (measured lateness {1:g}, capped at {2:g})", alignmentLate, measuredLate, maxOffset, _reconnectTsOffsetGeneration);
                if (measuredLate >= maxOffset)
                    _eventSource.Warning("Live ts-align: stream is {0:g} behind the clock, beyond the {1:g} alignment cap - playback will stay bursty until the camera reconnects", measuredLate, maxOffset);
            }

            // The result is cached even when it is 0, so every caller in the same generation gets
            // the same offset until it is invalidated.
            _reconnectTsOffsetNs = offsetNs;
            return offsetNs;
        }
    }

    #endregion

    internal virtual TimeSpan BranchQueueDuration => TimeSpan.FromSeconds(0.5);

    internal virtual bool SyncSinkToClock => true;

    internal virtual TimeSpan? SinkProcessingDeadline => null;

    /// <summary>
    /// Stream health of the playback, or null when it is not measured.
    /// </summary>
    public virtual StreamHealth? QueryStreamHealth() => null;

    protected async Task StartInternal()
    {
        // A playback can be started only once. _events doubles as the started flag.
        if (_events != null)
            throw new Exception("GstPlayback is already started");

        _events = new GstEvents(_eventSource, _pipeline, this);
        await _pipeline.SetStateAsync(_eventSource, State.Playing);
    }

    protected virtual void OnPadAddedToElement(Element element, PadAddedArgs padAddedArgs)
    {
    }

    protected virtual void OnDeepElementAdded(Element o, DeepElementAddedArgs args)
    {
    }

    protected void UpdateCapabilities(Action<PlaybackCapabilities> action)
    {
        action(Capabilities);
        _eventSource.NotifyCapabilitiesChanged(Capabilities);
    }

    internal Element Find(string name)
    {
        var element = (Element?)_pipeline.GetChildByName(name);
        if (element == null)
            throw new InvalidOperationException("Failed to find element '" + name + "'.");

        // GetChildByName returns an added reference. It is dropped at once, and the bin's own
        // reference keeps the element alive while it stays in the pipeline.
        GstNativeMethods.gst_object_unref(element.Handle);
        return element;
    }

    internal Element? FindNullable(string name)
    {
        var element = (Element?)_pipeline.GetChildByName(name);
        // The unref is done for the same reason as in Find: the bin keeps the element alive, not
        // this lookup.
        if (element != null)
            GstNativeMethods.gst_object_unref(element.Handle);
        return element;
    }

    internal LinkedElements Link(ElementDefinitionBase[] elementDefinitions, Bin? parent = null)
    {
        return LinkInternal(elementDefinitions, parent, null);
    }

    internal LinkedElements LinkFromPad(Pad sourcePad, ElementDefinitionBase[] elementDefinitions, Bin? parent = null)
    {
        return LinkInternal(elementDefinitions, parent, sourcePad);
    }

    internal LinkedElements LinkInternal(ElementDefinitionBase[] elementDefinitions, Bin? parent = null, Pad? sourcePad = null)
    {
        Bin bin = parent ?? _pipeline;
        var linked = new List<Element>();
        var created = new List<CreatedElement>();
        var connectedSignals = new List<ConnectedSignal>();

        foreach (var definition in elementDefinitions)
        {
            // A definition may resolve to an element that already exists in the pipeline. Such an
            // element is only linked: it is not added, not subscribed to PadAdded, and not owned
            // by this group.
            var element = definition.Get(_pipeline);
            if (element == null)
            {
                element = definition.Create(_pipeline);
                if (element == null)
                    throw new InvalidOperationException($"Failed to create element from {definition}");

                element.PadAdded += ElementPadAdded;
                created.Add(new CreatedElement(element, definition));
            }

            if (definition.Links != null)
            {
                foreach (var signal in definition.Links)
                {
                    DynamicSignal.Connect(element, signal.SignalName, signal.Handler);
                    connectedSignals.Add(new ConnectedSignal(element, signal.SignalName, signal.Handler));
                }
            }

            linked.Add(element);
        }

        var createdElements = created.Select(e => e.Element).ToArray();
        // New elements are added in one call and then brought to the state the parent is going
        // to, so elements joining a running pipeline start flowing. That is its target, not its
        // current state: while a live pipeline regains PLAYING after another sink joined, it is
        // PAUSED, and a sink left there blocks its tee, so a DVR sink needing a whole GOP to
        // preroll never gets it and the pipeline never regains PLAYING.
        bin.Add(createdElements);
        foreach (var element in createdElements)
            element.SetState(bin.TargetState);

        // The chain is linked from its far end back to its source, so data only enters it once it
        // is linked through: a parser fixes its output caps on its first buffer, and with nothing
        // after it yet it keeps the input's H.264 byte-stream, which the DVR's muxer refuses.
        for (var i = linked.Count - 2; i >= 0; i--)
        {
            var source = linked[i];
            var target = linked[i + 1];
            // A failed element link is tried once more before an exception is thrown.
            if (!source.Link(target) && !source.Link(target))
                throw new InvalidOperationException("Failed to link " + source.Name + " to " + target.Name);
        }

        if (sourcePad != null)
        {
            if (linked.Count == 0)
                throw new InvalidOperationException("No elements to link from pad");

            var first = linked[0];
            // The sink pad is taken from the static pad when there is one, and otherwise requested
            // from the element.
            var sinkPad = first.GetStaticPad("sink") ?? first.GetRequestPad("sink");
            if (sinkPad == null)
                throw new InvalidOperationException("Failed to get sink pad on element " + first.Name);

            if (sourcePad.Link(sinkPad) != PadLinkReturn.Ok)
                throw new InvalidOperationException("Failed to link pad " + sourcePad.Name + " to " + first.Name);
        }

        var group = new LinkedElements(elementDefinitions, created, linked, connectedSignals);
        // The group is registered before tee callbacks run, so any teardown they trigger can find
        // it.
        _elementGroups.Add(group);

        // Tees are matched by element name. Only elements created by this call trigger the
        // notifications, not reused ones.
        var tee = created.FirstOrDefault(e => e.Element.Name == "video-tee");
        if (tee != null)
            OnTeeCreated(tee.Element);

        var encodedTee = created.FirstOrDefault(e => e.Element.Name == "encoded-video-tee");
        if (encodedTee != null)
            ExposeEncodedVideo(encodedTee.Element, "sink");

        return group;
    }

    public EncodedVideoTap? EncodedVideoTap { get; set; }

    private void ElementPadAdded(object o, PadAddedArgs args)
    {
        try
        {
            OnPadAddedToElement((Element)o, args);
        }
        catch (Exception ex)
        {
            _eventSource.NotifyError($"Error while processing pad added: {args.NewPad.Name}", ex);
        }
    }

    private void OnDeepElementAdded(object o, DeepElementAddedArgs args)
    {
        try
        {
            Stats.CaptureDecoderInfo(args.Element);
            OnDeepElementAdded((Element)o, args);
        }
        catch (Exception ex)
        {
            _eventSource.NotifyError($"Error while processing deep element added: {args.Element.Name}", ex);
        }
    }

    /// <summary>
    /// Creates an encoder element that emits periodic keyframes for streaming.
    /// </summary>
    /// <param name="name">Element name</param>
    /// <param name="keyframeInterval">Keyframe interval in frames. If null, 60 frames are used.</param>
    internal ElementDefinitionBase CreateEncoder(string name, int? keyframeInterval = null)
    {
        return keyframeInterval is null
            ? _encoderFactory.CreateX264Encoder(name, 60)
            : _encoderFactory.CreateX264Encoder(name, keyframeInterval.Value);
    }

    /// <summary>
    /// Attaches a buffer probe to an encoded-stream element's sink pad to count what enters it.
    /// </summary>
    protected void AttachEncodedStatsProbe(Element element)
    {
        using var pad = element.GetStaticPad("sink");
        if (pad == null)
        {
            _eventSource.Warning("Cannot measure the encoded stream: '{0}' has no sink pad", element.Name);
            return;
        }

        // Cache the accessor instead of resolving it per buffer.
        var encoded = Stats.Encoded;
        pad.AddProbe(PadProbeType.Buffer, (_, info) =>
        {
            using var buffer = info.Buffer;
            if (buffer != null)
            {
                // Buffers without the delta-unit flag are keyframes.
                var isKeyframe = (buffer.Flags & BufferFlags.DeltaUnit) == 0;
                // ulong.MaxValue is GStreamer's "no timestamp" value, which is recorded as a null
                // PTS.
                encoded.Record(
                    (long)buffer.Size,
                    isKeyframe,
                    buffer.Pts != ulong.MaxValue ? buffer.Pts : null);
            }
            return PadProbeReturn.Ok;
        });
    }

    /// <summary>
    /// Builds the GPU encoder chain and returns it as definitions for the caller's pathway to link and manage.
    /// </summary>
    internal IReadOnlyList<ElementDefinitionBase> CreateD3D11EncoderChain(string name)
    {
        return _encoderFactory.CreateD3D11H264EncoderChain(name, 60);
    }

    /// <summary>
    /// Requests a new video branch with specific format and size requirements.
    /// </summary>
    /// <param name="purpose">What consumes the branch's frames.</param>
    public IVideoBranch? RequestVideoBranch(Size size, string format, bool isFlipped, string? memoryType = null, string purpose = "video")
    {
        // The id advances even when no tee exists, so branch ids can skip numbers.
        Interlocked.Increment(ref branchId);

        var tee = FindNullable("video-tee");
        if (tee == null)
            return null;

        return new GstVideoBranch(this, size, _eventSource, _backend, tee, isFlipped, branchId, format, memoryType, purpose);
    }

    private int branchId;

    protected ElementDefinitionBase CreateAudioSink(string name = "audio-sink")
    {
        // Volume runs from 0 to 100 and maps to the sink's 0.0–1.0 range. For example, 75 becomes
        // 0.75.
        // Elsewhere (Linux) the desktop's default output is used, or a null sink where there is no
        // sound device; it has no volume of its own.
        return OperatingSystem.IsWindows()
            ? PipelineHelpers.New("wasapi2sink", name, new { volume = Volume / 100.0, low_latency = true, provide_clock = true }, null)
            : PipelineHelpers.New("autoaudiosink", name);
    }

    private bool IsPipelineUnusable => IsDisposed || _pipeline.Handle == IntPtr.Zero;

    public TimeSpan? QueryPosition()
    {
        if (IsPipelineUnusable)
            return null;

        if (_pipeline.QueryPosition(Format.Time, out var pos) && pos >= 0)
            return TimeSpan.FromTicks(pos / 100);

        return null;
    }

    public virtual TimeSpan? QueryDuration()
    {
        if (IsPipelineUnusable)
            return null;

        if (_pipeline.QueryDuration(Format.Time, out var dur) && dur >= 0)
            return TimeSpan.FromTicks(dur / 100);

        return null;
    }

    public int Volume
    {
        get => _volume;
        set
        {
            // The value is stored even when no audio sink exists yet, so a sink created later by
            // CreateAudioSink picks it up.
            _volume = value;
            SetVolume(value);
        }
    }

    protected virtual void SetVolume(int volume)
    {
        // With no element named "audio-sink", the volume change only updates the stored value.
        var sink = FindNullable("audio-sink");
        if (sink == null)
            return;
        sink["volume"] = volume / 100.0;
    }

    internal void LinkPads(Pad source, Pad target)
    {
        if (source.Link(target) != PadLinkReturn.Ok)
        {
            _eventSource.Error(
                "FAILED:  to link pad {0} to pad {1}", source.Name, target.Name);
        }
    }

    public DvrRecorder StartDvrRecording(string path, TimeSpan segmentDuration, bool burnTimestamp = false)
    {
        return new DvrRecorder(this, _eventSource, path, segmentDuration);
    }

    public void StartRecording(string fileName)
    {
    }

    public async Task StopRecording()
    {
    }

    /// <summary>
    /// Called after the pipeline has been stopped but before element teardown.
    /// Use to cancel background work that could access pipeline state during unref cascades.
    /// </summary>
    protected virtual void OnPipelineStopped() { }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public async Task DisposeElementGroup(LinkedElements? group, bool isCalledFromDispose = false)
    {
        if (group == null)
            return;

        // Serialize teardown so concurrent callers cannot both dispose the same group.
        await _teardownLock.WaitAsync();
        try
        {
            // The base pipeline teardown may already have processed this group.
            if (!_elementGroups.Contains(group))
                return;

            await DisposeElementGroupCore(group, isCalledFromDispose);
        }
        finally
        {
            _teardownLock.Release();
        }
    }

    private async Task DisposeElementGroupCore(LinkedElements group, bool isCalledFromDispose)
    {
        // Reference equality is used so that wrapper equality cannot merge distinct elements.
        var createdSet = new HashSet<Element>(group.Created.Select(c => c.Element), ReferenceEqualityComparer.Instance);

        // The order is unlink, then remove, stop and dispose the created elements, then disconnect
        // the remaining signals. Signals on created elements are disconnected per element before
        // each wrapper is disposed.
        UnlinkElements(group);
        await UnrefElements(group, isCalledFromDispose);
        DisconnectSignals(group);

        // These are elements created and still owned by other groups. A linked-but-not-created
        // element that appears here must not be disposed by this group.
        var supersededElements = _elementGroups
            .Where(g => g != group)  // filter by ref also
            .SelectMany(g => g.Created)
            .Select(c => c.Element)
            .ToHashSet(ReferenceEqualityComparer.Instance);

        foreach (var element in group.Linked)
        {
            // Elements created by another group stay alive while that group still owns them.
            if (!createdSet.Contains(element) && !supersededElements.Contains(element))
            {
                element.Dispose();
            }
        }

        // The group leaves the list only after its teardown. Until then, the Contains check in
        // DisposeElementGroup still sees it.
        _elementGroups.Remove(group);
    }

    private async Task SendEosBoundedAsync()
    {
        var pipeline = _pipeline;
        // EOS is sent on a pool thread so that a SendEvent call that never returns cannot stall
        // disposal. After the timeout that task is left running, and teardown continues without
        // it.
        var send = Task.Run(() =>
        {
            try
            {
                pipeline.SendEvent(Event.NewEos());
            }
            catch
            {
            }
        });

        if (await Task.WhenAny(send, Task.Delay(EosSendTimeout)) == send)
            return;

        _eventSource.Warning("GstPlayback::DisposeAsync step: SendEvent(EOS) did not return within {0:g} — abandoning it and continuing teardown", EosSendTimeout);
    }

    public async ValueTask DisposeAsync()
    {
        _eventSource.Info("GstPlayback::DisposeAsync started");
        // Only the first caller gets past this exchange. Later or concurrent calls return at once,
        // so teardown runs exactly once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _eventSource.OnStateChanged -= OnStateChanged;
        OnDisposing();
        EncodedVideoTap?.Detach(this);

        if (_isRecording)
        {
            _eventSource.Info("GstPlayback::DisposeAsync step: StopRecording");
            await StopRecording();
        }

        await SendEosBoundedAsync();

        // Holding the teardown lock here keeps DisposeElementGroup callers from disposing groups
        // while the pipeline is being freed. They also cannot run after it, because they find
        // their group already removed.
        await _teardownLock.WaitAsync();
        try
        {
            // The pipeline goes to Null before any group is torn down, so no element is still
            // streaming while it is removed and disposed.
            await _pipeline.SetStateAsync(_eventSource, State.Null);
            _pipeline.DeepElementAdded -= OnDeepElementAdded;
            OnPipelineStopped();

            _events?.Dispose();
            _events = null;

            // This is a snapshot, because DisposeElementGroupCore removes each group from
            // _elementGroups while the list is being iterated.
            var groups = _elementGroups.ToList();
            foreach (var group in groups)
                await DisposeElementGroupCore(group, true);

            _pipeline.Dispose();
        }
        finally
        {
            _teardownLock.Release();
        }

        Common.Helpers.LiveObjectCounters.Disposed(nameof(GstPlaybackBase));
        _eventSource.Info("GstPlayback::DisposeAsync finished");
    }

    private void UnlinkElements(LinkedElements linkedElements)
    {
        if (linkedElements == null)
            return;

        var linked = linkedElements.Linked;
        for (var i = 0; i < linked.Count - 1; i++)
        {
            // Skip pairs where either element was already disposed.
            if (IsAlive(linked[i]) && IsAlive(linked[i + 1]))
                linked[i].Unlink(linked[i + 1]);
        }
    }

    /// <summary>
    /// True while the element still wraps a native GStreamer object. A disposed wrapper has a zero handle.
    /// </summary>
    private static bool IsAlive(Element element) => element != null && element.Handle != IntPtr.Zero;

    private async Task UnrefElements(LinkedElements linkedElements, bool isCalledFromDispose)
    {
        if (linkedElements == null)
            return;

        foreach (var createdElement in linkedElements.Created)
        {
            var gstElement = createdElement.Element;
            // This message is a warning, not an error: the element is left in the bin and is freed
            // when the pipeline is freed.
            if (!IsAlive(gstElement))
            {
                // The native object is already gone - removing and disposing it again would be a use-after-free.
                _eventSource.Warning("Element {0} was already disposed before teardown - skipping removal (it stays in the pipeline until the pipeline itself is freed)", Describe(createdElement.Definition));
                continue;
            }

            // The element is removed from the bin before its state change and its disposal.
            _pipeline.Remove(gstElement);

            // During full disposal the whole pipeline is already in Null, so a per-element state
            // change is skipped. For a single group removed from a running pipeline, the element
            // is stopped after it leaves the bin.
            if (!isCalledFromDispose)
            {
                await gstElement.SetStateAsync(_eventSource, State.Null);
            }

            // Unsubscribe from events before disposing the wrapper.
            createdElement.Definition.UnsubscribeFromEvents(gstElement);

            // Handler attached when the element was created in LinkInternal
            gstElement.PadAdded -= ElementPadAdded;
            DisconnectSignals(linkedElements, onlyOn: gstElement);

            gstElement.Dispose();
        }
    }

    /// <summary>
    /// Disconnects the group's signal hooks (optionally only those on one element).
    /// </summary>
    private static void DisconnectSignals(LinkedElements group, Element? onlyOn = null)
    {
        foreach (var connected in group.ConnectedSignals)
        {
            // When onlyOn is set, only hooks on that element are disconnected, so the others
            // survive until the group-wide pass.
            if (onlyOn != null && !ReferenceEquals(connected.Element, onlyOn))
                continue;

            // Disconnecting a signal on an already freed element would fail.
            if (IsAlive(connected.Element))
                DynamicSignal.Disconnect(connected.Element, connected.SignalName, connected.Handler);
        }
    }

    private static string Describe(ElementDefinitionBase definition)
    {
        return definition is NewElementDefinition newDefinition
            ? $"{newDefinition.FactoryName}('{newDefinition.Name ?? "unnamed"}')"
            : definition.GetType().Name;
    }

    /// <summary>
    /// Attaches the <see cref="EncodedVideoTap"/> to the named pad of the element. Failure is logged, never thrown;
    /// nothing is attached once the playback is disposed.
    /// </summary>
    protected void ExposeEncodedVideo(Element element, string padName)
    {
        var tap = EncodedVideoTap;
        // Nothing is attached once disposal has begun, so the tap cannot hold a pad of a pipeline
        // being freed.
        if (tap == null || Volatile.Read(ref _disposed) != 0)
            return;

        using var pad = element.GetStaticPad(padName);
        if (pad == null)
        {
            _eventSource.Warning("Cannot tap the encoded stream: '{0}' has no '{1}' pad", element.Name, padName);
            return;
        }

        // The tap receives the raw pad handle. The pad wrapper is released when this method
        // returns.
        tap.Attach(pad.Handle, this);
    }

    public Element? VideoTee => FindNullable("video-tee");

    private void OnTeeCreated(Element tee)
    {
        _eventSource.NotifyVideoTeeCreated();
    }
}
