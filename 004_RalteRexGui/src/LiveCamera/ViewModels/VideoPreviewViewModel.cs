/*
 * Plays a recorded clip file in a preview pane with transport controls and a detection overlay.
 * Loading builds a new playback model but keeps the previous one alive until the view renders
 * twice: the first frame triggers a seek to the start of the pass and the next completes the
 * handover. A 3-second timer gives up on a clip that never gets that far. Rendered frames and a
 * 250 ms timer keep the position, duration and time text current, while slider drags are merged so
 * at most one seek is in flight. An optional JSON detection track supplies boxes, zones, areas and
 * motion grids by position, and grabbed frames go to a dataset intake service with matching
 * detections.
 */
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Mvvm;
using RalteRex.Gstreamer;
using RalteRex.Gui.Events;
using RalteRex.Gui.Training.Datasets;
using RalteRex.Gui.Training.ViewModels;

namespace RalteRex.Gui.LiveCamera.ViewModels;

using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NLog;
using System.Text.Json;

/// <summary>
/// Transport for a recorded event clip: play, pause, step, seek and loop the clip's playback
/// model, with the recorded detections drawn over the video.
/// </summary>
public partial class VideoPreviewViewModel : ViewModelBase, IVideoControlSource
{
    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    public delegate VideoPreviewViewModel Factory();

    private readonly VideoViewProviderFactory _videoViewProviderFactory;
    private readonly DetectionStyleService _detectionStyleService;
    /// <summary>
    /// Selects the box style through DetectionStyleService.Resolve; set by SetCamera.
    /// </summary>
    private Guid _cameraId;
    /// <summary>
    /// Current playback model, or null when nothing is loaded or the last file had no media data;
    /// every command checks it first.
    /// </summary>
    private VideoFilePlaybackModel? _model;
    /// <summary>
    /// Polls transport state every 250 ms, as a backup to rendered frames; it starts only after
    /// StartAsync in LoadAsync.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Raised around code-driven writes to PositionSeconds so OnPositionSecondsChanged does not
    /// treat them as a user scrub and issue a seek.
    /// </summary>
    private bool _suppressSeek;

    public IReadOnlyList<double> SpeedOptions { get; } = [-4.0, -2.0, -1.0, -0.5, 0.25, 0.5, 1.0, 2.0, 4.0, 8.0];

    /// <summary>
    /// True between selecting a clip and its first post-seek frame.
    /// </summary>
    private bool _handoverPending;

    /// <summary>The view whose rendered frames complete the handover.</summary>
    private IVideoView? _handoverSubscribedView;
    /// <summary>
    /// The model being replaced, kept alive during the handover and disposed by FinishHandover.
    /// </summary>
    private VideoFilePlaybackModel? _outgoingModel;

    /// <summary>
    /// True after the post-load seek.
    /// </summary>
    private bool _settleSeeked;

    private DispatcherTimer? _handoverFallbackTimer;
    /// <summary>
    /// Kept sorted by OffsetSeconds; the early break in FindSnapshotAtOrBefore depends on that
    /// order.
    /// </summary>
    private List<DetectionFrameDto> _detectionFrames = [];
    /// <summary>
    /// The only layer exposed through DetectionLayers, and only once a track has loaded;
    /// UpdateOverlay sets its boxes.
    /// </summary>
    private readonly ReplayDetectionLayer _replayLayer = new();
    private IReadOnlyList<IDetectionLayer> _detectionLayers = [];
    private IReadOnlyList<CameraZone> _zones = [];
    private IReadOnlyList<CameraRect> _detectionAreas = [];
    private IReadOnlyList<MotionGridData> _motionGrids = [];
    /// <summary>
    /// The snapshot last pushed to the overlay. It is compared by reference so frames within the
    /// same snapshot raise no redundant OverlayChanged.
    /// </summary>
    private DetectionFrameDto? _currentDetectionFrame;

    /// <summary>
    /// True while a scrub seek has been issued and no frame has landed since.
    /// </summary>
    private bool _seekInFlight;

    /// <summary>
    /// Latest scrub target not yet sent to the pipeline.
    /// </summary>
    private double? _pendingSeekSeconds;

    /// <summary>
    /// Used with SeekStallTimeout: if no frame lands within 250 ms of this time, PumpScrub may send
    /// another seek.
    /// </summary>
    private DateTime _seekIssuedAt = DateTime.MinValue;
    /// <summary>
    /// Non-null exactly while a scrub is under way (see IsScrubbing), and restarted on every slider
    /// change.
    /// </summary>
    private DispatcherTimer? _scrubIdleTimer;
    /// <summary>
    /// Ticks every 80 ms so a queued target is still sent after a stall, even when no frame arrives
    /// to pump it.
    /// </summary>
    private DispatcherTimer? _scrubPumpTimer;

    private static readonly TimeSpan SeekStallTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>A 150 ms rest ends the scrub and sends the drag's last seek.</summary>
    private static readonly TimeSpan ScrubIdle = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Seconds per frame, defaulting to 0.04 and replaced from the stream's fps. Half of it is the
    /// tolerance in both snapshot lookups.
    /// </summary>
    private double _frameInterval = 0.04;

    /// <summary>
    /// Both dataset menus call back into this instance for their frames. The style subscription
    /// made here is removed in OnDispose.
    /// </summary>
    public VideoPreviewViewModel(
        VideoViewProviderFactory videoViewProviderFactory,
        DetectionStyleService detectionStyleService,
        DatasetRepository datasetRepository,
        DatasetIntakeService datasetIntake)
    {
        AddFrameToDataset = new AddToDatasetMenuViewModel(
            datasetRepository,
            datasetIntake,
            dataset => AddCurrentFrameAsync(datasetIntake, dataset),
            "Add this frame to a training dataset (boxes prefilled from the recorded detections)",
            "fa-graduation-cap",
            "Add frame to dataset");
        AddClipToDataset = new AddToDatasetMenuViewModel(
            datasetRepository,
            datasetIntake,
            dataset => AddClipFramesAsync(datasetIntake, dataset),
            "Add one frame per second of this clip to a training dataset",
            "fa-copy",
            "Add a frame every second to");
        _videoViewProviderFactory = videoViewProviderFactory;
        _detectionStyleService = detectionStyleService;
        _detectionStyleService.Changed += OnDetectionStyleChanged;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += OnTimerTick;
    }

    [ObservableProperty]
    public partial IVideoView? VideoView { get; set; }

    [ObservableProperty]
    public partial bool IsPlaying { get; set; }

    [ObservableProperty]
    public partial double PositionSeconds { get; set; }

    [ObservableProperty]
    public partial double DurationSeconds { get; set; }

    [ObservableProperty]
    public partial string TimeText { get; set; } = "0:00.000 / 0:00.000";

    public string PlayPauseLabel => IsPlaying ? "⏸ Pause" : "▶ Play";

    /// <summary>
    /// 1.0 is the recording's own speed. Values below 1 play in slow motion, values above 1 faster,
    /// negative values play backwards.
    /// </summary>
    [ObservableProperty]
    public partial double PlaybackSpeed { get; set; } = 1.0;

    /// <summary>Set when the recording has no playable video.</summary>
    [ObservableProperty]
    public partial string? PlaybackError { get; set; }

    partial void OnIsPlayingChanged(bool value)
    {
        OnPropertyChanged(nameof(PlayPauseLabel));
    }

    /// <summary>
    /// Handles user scrubs. On the first change the clip is paused and a seek goes out at once.
    /// Later changes only overwrite the pending target until a frame lands or the stall timeout
    /// passes, at which point the latest target is sent. For example, a drag of 10.0, 10.4 and 10.9
    /// s inside 250 ms with no frame sends 10.0 now and 10.9 next, skipping 10.4.
    /// </summary>
    partial void OnPositionSecondsChanged(double value)
    {
        if (_suppressSeek || _model == null)
        {
            return;
        }

        // Moving the overlay to the slider value at once keeps the boxes with the thumb before any
        // frame arrives.
        UpdateOverlay(value);
        _pendingSeekSeconds = value;
        // Pausing happens only when a scrub begins, because the idle timer is still null then;
        // PauseAsync is not awaited.
        if (_scrubIdleTimer is null && IsPlaying)
        {
            IsPlaying = false;
            _model.PauseAsync();
        }

        // Restarting on every change means the scrub ends 150 ms after the last change.
        _scrubIdleTimer ??= CreateScrubIdleTimer();
        _scrubIdleTimer.Stop();
        _scrubIdleTimer.Start();
        if (_scrubPumpTimer is null)
        {
            _scrubPumpTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _scrubPumpTimer.Tick += (_, _) => PumpScrub();
            _scrubPumpTimer.Start();
        }

        PumpScrub();
    }

    /// <summary>
    /// Before any clip is loaded this does nothing; LoadAsync applies the current speed to each new
    /// model.
    /// </summary>
    partial void OnPlaybackSpeedChanged(double value)
    {
        _model?.SetRate(value);
    }

    /// <summary>
    /// DetectionBoxStyle depends on the camera id, so the overlay is told to redraw.
    /// </summary>
    public void SetCamera(Guid cameraId)
    {
        _cameraId = cameraId;
        OverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnDetectionStyleChanged(object? sender, EventArgs e)
    {
        OverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any pending handover is finished first so its outgoing model is disposed rather than
    /// overwritten. _model is nulled before ResetTransportState so zeroing the position cannot
    /// issue a seek, and the track is loaded only after the reset so the reset does not clear it.
    /// </summary>
    public async Task LoadAsync(string filePath, string? detectionsPath = null)
    {
        FinishHandover();
        var previous = _model;
        _model = null;
        _timer.Stop();
        ResetTransportState();
        LoadDetectionTrack(detectionsPath);

        // A recording with no media data cannot play: report it instead of starting a pipeline
        // that would only fail.
        if (!Mp4MediaProbe.HasMediaData(filePath))
        {
            // Routing the previous model through the handover lets AbandonHandover set the error,
            // drop the view and dispose that model in one path.
            _outgoingModel = previous;
            _handoverPending = true;
            AbandonHandover();
            return;
        }

        // Set only for playable clips; dataset intake uses it as the frame's source path.
        _clipPath = filePath;
        _model = new VideoFilePlaybackModel(filePath, _videoViewProviderFactory.Provider);
        _model.Ended += OnEnded;
        // Clearing the loop guard stops the new clip's first end from being mistaken for a stalled
        // loop.
        _lastLoopRestart = DateTime.MinValue;
        _model.SetRate(PlaybackSpeed);

        // Reuse the existing view when there is one.
        IVideoView view;
        // A reused view keeps its OnActiveFrameRendered subscription. After an empty file,
        // DropView has cleared VideoView, so a fresh view is created instead.
        if (VideoView is { } reused)
        {
            reused.SetSource(_model);
            view = reused;
        }
        else
        {
            view = CreateView(_model);
        }
        _outgoingModel = previous;
        _settleSeeked = false;

        // The previous model is released once the new view renders after the settle seek,
        // or when the fallback timer gives up on the clip.
        _handoverPending = true;
        SubscribeHandover(view);
        // Any earlier fallback timer is stopped before it is replaced, so it cannot abandon the
        // new clip.
        _handoverFallbackTimer?.Stop();
        _handoverFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _handoverFallbackTimer.Tick += (_, _) => AbandonHandover();
        _handoverFallbackTimer.Start();
        // IsPlaying and the poll timer follow the awaited start, so the transport never shows a
        // clip as playing before it has started.
        await _model.StartAsync();
        IsPlaying = true;
        _timer.Start();
    }

    /// <summary>
    /// Passes this instance as the view's control source. The active-frame handler added here is
    /// removed only in DropView.
    /// </summary>
    private IVideoView CreateView(VideoFilePlaybackModel model)
    {
        var view = _videoViewProviderFactory.Provider.CreateVideoView(model, this);
        view.FrameRendered += OnActiveFrameRendered;
        VideoView = view;
        return view;
    }

    /// <summary>
    /// Only one view is subscribed to the handover handler at any time.
    /// </summary>
    private void SubscribeHandover(IVideoView view)
    {
        UnsubscribeHandover();
        view.FrameRendered += OnHandoverFrameRendered;
        _handoverSubscribedView = view;
    }

    private void UnsubscribeHandover()
    {
        if (_handoverSubscribedView is { } subscribed)
        {
            subscribed.FrameRendered -= OnHandoverFrameRendered;
            _handoverSubscribedView = null;
        }
    }

    /// <summary>Detach from the current view and clear it.</summary>
    private void DropView()
    {
        UnsubscribeHandover();
        if (VideoView is { } view)
        {
            view.FrameRendered -= OnActiveFrameRendered;
            VideoView = null;
        }
    }

    /// <summary>
    /// The work is posted to the UI thread. Posts that arrive after the handover has ended see
    /// _handoverPending false and do nothing.
    /// </summary>
    private void OnHandoverFrameRendered(object? sender, IVideoFrame frame)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_handoverPending)
            {
                return;
            }
            if (!_settleSeeked)
            {
                // First frame: seek to the start of the pass; the handover finishes on the
                // frame that follows.
                _settleSeeked = true;
                _model?.Seek(DirectionalStart());
                return;
            }
            FinishHandover();
        });
    }

    /// <summary>
    /// Reached from the fallback timer, from LoadAsync for a file without media data, and from
    /// OnEnded when a clip ends before its first frame.
    /// </summary>
    private void AbandonHandover()
    {
        PlaybackError = $"This recording has no video.{Environment.NewLine}The clip is empty or corrupt.";
        DropView();
        FinishHandover();
    }

    /// <summary>
    /// Repeat calls do nothing because of the _handoverPending check. Ended is unhooked before
    /// disposal so a late end event from the old model cannot loop the new clip.
    /// </summary>
    private void FinishHandover()
    {
        if (!_handoverPending)
        {
            return;
        }

        _handoverPending = false;
        _handoverFallbackTimer?.Stop();
        _handoverFallbackTimer = null;
        UnsubscribeHandover();

        var outgoing = _outgoingModel;
        _outgoingModel = null;
        if (outgoing is not null)
        {
            outgoing.Ended -= OnEnded;
            // Disposal is not awaited; DisposeModelAsync logs any failure.
            _ = DisposeModelAsync(outgoing);
        }
    }

    private async Task DisposeModelAsync(VideoFilePlaybackModel model)
    {
        try
        {
            await model.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to dispose preview playback");
        }
    }

    /// <summary>
    /// Clears the track data as well as the transport state, and raises OverlayChanged so the view
    /// drops the old boxes.
    /// </summary>
    private void ResetTransportState()
    {
        IsPlaying = false;
        PlaybackError = null;
        PositionSeconds = 0;
        DurationSeconds = 0;
        TimeText = "0:00.000 / 0:00.000";
        _detectionFrames = [];
        _detectionLayers = [];
        _zones = [];
        _detectionAreas = [];
        _motionGrids = [];
        _currentDetectionFrame = null;
        _replayLayer.CurrentDetections = null;
        OverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing file or a null result leaves the cleared state with no overlay. Read or parse
    /// errors are logged and swallowed, and the replay layer is exposed only when every assignment
    /// before it succeeds.
    /// </summary>
    private void LoadDetectionTrack(string? detectionsPath)
    {
        if (string.IsNullOrEmpty(detectionsPath) || !File.Exists(detectionsPath))
        {
            return;
        }
        try
        {
            var track = JsonSerializer.Deserialize<EventDetectionTrack>(File.ReadAllText(detectionsPath));
            if (track is null)
            {
                return;
            }
            _detectionFrames = track.Frames.OrderBy(f => f.OffsetSeconds).ToList();
            _zones = track.Zones;
            _detectionAreas = track.DetectionAreas;
            _motionGrids = track.ToMotionGrids();
            _detectionLayers = [_replayLayer];
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load detection track {0}", detectionsPath);
        }
    }

    /// <summary>
    /// The timer and scrub are stopped first so no tick or pump touches the model while it is
    /// disposed. Unlike the handover path, this disposal is awaited.
    /// </summary>
    public async Task UnloadAsync()
    {
        _timer.Stop();
        StopScrubbing();
        FinishHandover();
        DropView();
        ResetTransportState();
        if (_model != null)
        {
            _model.Ended -= OnEnded;
            var model = _model;
            _model = null;
            try
            {
                await model.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to dispose preview playback");
            }
        }
    }

    /// <summary>
    /// IsPlaying flips before the unawaited pipeline call so the label updates at once.
    /// </summary>
    [RelayCommand]
    public void TogglePlay()
    {
        if (_model == null)
        {
            return;
        }

        if (IsPlaying)
        {
            IsPlaying = false;
            _model.PauseAsync();
        }
        else
        {
            IsPlaying = true;
            _model.PlayAsync();
        }
    }

    [RelayCommand]
    private async Task StepBackAsync()
    {
        if (_model is not {} model)
        {
            return;
        }
        await PauseForStepAsync(model);
        await model.StepBackwardAsync();
        RefreshTransport();
    }

    [RelayCommand]
    private async Task StepForwardAsync()
    {
        if (_model is not {} model)
        {
            return;
        }
        await PauseForStepAsync(model);
        await model.StepForwardAsync();
        RefreshTransport();
    }

    private async Task PauseForStepAsync(VideoFilePlaybackModel model)
    {
        if (!IsPlaying)
        {
            return;
        }
        IsPlaying = false;
        await model.PauseAsync();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        RefreshTransport();
    }

    /// <summary>
    /// This runs on the view's render callback and accepts only fps values strictly between 1 and
    /// 1000; for example, 30 fps gives an interval of about 0.0333 s. A landing frame clears the
    /// in-flight gate and pumps the next queued target. The frame's own stream position is
    /// preferred, with a model query as the fallback.
    /// </summary>
    private void OnActiveFrameRendered(object? sender, IVideoFrame frame)
    {
        var streamPosition = frame.StreamPosition;
        if(frame.Fps is {} fps && fps > 1 && fps < 1000)
        {
            _frameInterval = 1 / fps;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_seekInFlight)
            {
                _seekInFlight = false;
                PumpScrub();
            }

            if (streamPosition is { } position)
            {
                ApplyPosition(position.TotalSeconds);
            }
            else
            {
                RefreshPosition();
            }
        });
    }

    /// <summary>
    /// Duration is overwritten only with positive values, so a failed or zero query keeps the last
    /// known length.
    /// </summary>
    private void RefreshTransport()
    {
        if (_model == null)
        {
            return;
        }

        if (_model.QueryDuration() is { } duration && duration.TotalSeconds > 0)
        {
            DurationSeconds = duration.TotalSeconds;
        }

        RefreshPosition();
    }

    private void RefreshPosition()
    {
        if (_model == null)
        {
            return;
        }

        if (_model.QueryPosition() is { } position)
        {
            ApplyPosition(position.TotalSeconds);
        }
    }

    /// <summary>
    /// Incoming positions are ignored while scrubbing so frames do not pull the slider away from
    /// the thumb. A known duration clamps the value; for example, 10.05 s with a 10 s duration
    /// shows 10.
    /// </summary>
    private void ApplyPosition(double positionSeconds)
    {
        if (IsScrubbing)
        {
            return;
        }

        _suppressSeek = true;
        PositionSeconds = Math.Min(positionSeconds, DurationSeconds > 0 ? DurationSeconds : positionSeconds);
        _suppressSeek = false;
        TimeText = $"{Format(TimeSpan.FromSeconds(PositionSeconds))} / {Format(TimeSpan.FromSeconds(DurationSeconds))}";
        UpdateOverlay(PositionSeconds);
    }

    private bool IsScrubbing => _scrubIdleTimer is not null;

    private DispatcherTimer CreateScrubIdleTimer()
    {
        var timer = new DispatcherTimer { Interval = ScrubIdle };
        timer.Tick += (_, _) => EndScrub();
        return timer;
    }

    /// <summary>
    /// One seek in flight at most; a frame landing pumps again, and the gate times out so a seek
    /// that produces no frame — a stillframe, a paused clip — cannot strand the queue.
    /// </summary>
    private void PumpScrub()
    {
        if (_model is not { } model || _pendingSeekSeconds is not { } target)
        {
            return;
        }
        if (_seekInFlight && DateTime.UtcNow - _seekIssuedAt < SeekStallTimeout)
        {
            return;
        }
        _pendingSeekSeconds = null;
        _seekInFlight = true;
        _seekIssuedAt = DateTime.UtcNow;
        var position = TimeSpan.FromSeconds(target);
        Task.Run(() => model.Seek(position));
    }

    /// <summary>
    /// The target is read before StopScrubbing clears it, then sent regardless of the in-flight
    /// gate. Nothing is sent if the last target already went out, and playback stays paused
    /// afterwards.
    /// </summary>
    private void EndScrub()
    {
        var final = _pendingSeekSeconds;
        StopScrubbing();
        if (final is { } target && _model is { } model)
        {
            var position = TimeSpan.FromSeconds(target);
            Task.Run(() => model.Seek(position));
        }
    }

    /// <summary>
    /// Once cleared, IsScrubbing is false and ApplyPosition takes frame positions again.
    /// </summary>
    private void StopScrubbing()
    {
        _scrubIdleTimer?.Stop();
        _scrubIdleTimer = null;
        _scrubPumpTimer?.Stop();
        _scrubPumpTimer = null;
        _pendingSeekSeconds = null;
        _seekInFlight = false;
    }

    /// <summary>
    /// Most recent snapshot in force at the given position: each entry holds until the next
    /// entry's offset arrives, so a position between snapshots keeps showing the last known
    /// boxes rather than snapping back to zero boxes.
    /// </summary>
    private DetectionFrameDto? FindSnapshotAtOrBefore(double positionSeconds)
    {
        var half = _frameInterval / 2;
        DetectionFrameDto? result = null;
        foreach (var frame in _detectionFrames)
        {
            if (frame.OffsetSeconds > positionSeconds + half)
            {
                break;
            }
            result = frame;
        }
        return result;
    }

    /// <summary>
    /// Snapshot of the recorded detections on the displayed frame. Exact match, unlike the
    /// step-function grid lookup: a frame with no snapshot must export unlabelled, not
    /// inherit the previous frame's boxes.
    /// </summary>
    public DetectionFrameDto? FindSnapshotForFrame(double positionSeconds)
    {
        var tolerance = _frameInterval / 2;
        return _detectionFrames.FirstOrDefault(f => Math.Abs(f.OffsetSeconds - positionSeconds) <= tolerance);
    }

    public AddToDatasetMenuViewModel AddFrameToDataset { get; }
    public AddToDatasetMenuViewModel AddClipToDataset { get; }

    /// <summary>
    /// The position is read before the await so labels match what was on screen when the command
    /// ran. The grabbed frame is disposed once intake returns.
    /// </summary>
    private async Task<IntakeSummary> AddCurrentFrameAsync(DatasetIntakeService intake, Dataset dataset)
    {
        var position = PositionSeconds;
        using var frame = await GrabCurrentFrameAsync();
        if (frame is null)
        {
            return IntakeSummary.Empty;
        }
        return await intake.AddEventFrameAsync(dataset, frame, CameraName, _clipPath ?? string.Empty, FindSnapshotForFrame, position);
    }

    /// <summary>
    /// Results from each grabbed frame are added field by field. Each lookup uses that frame's own
    /// stream position, or 0 when it has none.
    /// </summary>
    private async Task<IntakeSummary> AddClipFramesAsync(DatasetIntakeService intake, Dataset dataset)
    {
        var total = IntakeSummary.Empty;
        await GrabFramesAsync(TimeSpan.FromSeconds(1), async frame =>
        {
            var summary = await intake.AddEventFrameAsync(
                dataset,
                frame,
                CameraName,
                _clipPath ?? string.Empty,
                FindSnapshotForFrame,
                frame.StreamPosition?.TotalSeconds ?? 0);
            total = new IntakeSummary(
                total.Added + summary.Added,
                total.Duplicates + summary.Duplicates,
                total.Invalid + summary.Invalid,
                total.NearDuplicates + summary.NearDuplicates);
        });
        return total;
    }

    public bool HasDetectionTrack => _detectionFrames.Count > 0;

    public bool HasClip => _model is not null;

    /// <summary>Grabs the frame at the on-screen position.</summary>
    public async Task<GrabbedFrame?> GrabCurrentFrameAsync()
    {
        if (_model is not { } model)
        {
            return null;
        }
        // While playing, snapshot what is shown.
        if (IsPlaying)
        {
            return await PhotoCapture.GrabFrameAsync(model);
        }
        // Paused: wake the pipeline with a seek back to the shown position.
        var position = TimeSpan.FromSeconds(PositionSeconds);
        return await PhotoCapture.GrabFrameAsync(model, true, () => model.Seek(position));
    }

    /// <summary>
    /// Every <paramref name="interval"/> from the top of the clip, in playback order. Pauses
    /// playback and seeks once per grab.
    /// </summary>
    public async Task<int> GrabFramesAsync(
        TimeSpan interval,
        Func<GrabbedFrame, Task> onFrame,
        CancellationToken token = default)
    {
        if (_model is not { } model || interval <= TimeSpan.Zero)
        {
            return 0;
        }
        if (IsPlaying)
        {
            // Sampling the clip must not race it along at playback speed.
            IsPlaying = false;
            await model.PauseAsync();
        }
        // If the model cannot report a duration, the last value shown on the transport is used.
        var duration = model.QueryDuration() ?? TimeSpan.FromSeconds(DurationSeconds);
        var total = 0;
        for (var at = TimeSpan.Zero; at < duration && !token.IsCancellationRequested; at += interval)
        {
            var target = at;
            using var frame = await PhotoCapture.GrabFrameAsync(
                model,
                true,
                () => model.Seek(target));
            if (frame is null)
            {
                continue;
            }
            await onFrame(frame);
            total++;
        }
        return total;
    }

    /// <summary>
    /// With no track loaded, nothing happens. Otherwise OnPositionSecondsChanged and ApplyPosition
    /// call this on each change, and it raises OverlayChanged only when the chosen snapshot
    /// changes.
    /// </summary>
    private void UpdateOverlay(double positionSeconds)
    {
        if (_detectionFrames.Count == 0)
        {
            return;
        }

        var frame = FindSnapshotAtOrBefore(positionSeconds);
        if (ReferenceEquals(frame, _currentDetectionFrame))
        {
            return;
        }

        _currentDetectionFrame = frame;
        _replayLayer.CurrentDetections = frame?.ToDetectionResult();
        OverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Where to start a full pass in the current direction: the beginning for forward, the
    /// end for a reverse pass.
    /// </summary>
    private TimeSpan DirectionalStart() => PlaybackSpeed >= 0 ? TimeSpan.Zero : _model?.QueryDuration() is { Ticks: > 0 } duration ? duration : TimeSpan.Zero;

    /// <summary>
    /// A second end within 250 ms of the previous loop restart stops playback instead of looping
    /// again; for example, two ends 100 ms apart stop on the second. The restart time is recorded
    /// even when stopping.
    /// </summary>
    private void OnEnded(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_handoverPending && !_settleSeeked)
            {
                // Ended before the first frame: the clip has nothing to show.
                IsPlaying = false;
                AbandonHandover();
                return;
            }
            var reverse = PlaybackSpeed < 0;
            var now = DateTime.UtcNow;
            var loopTooSoon = now - _lastLoopRestart < MinLoopInterval;
            _lastLoopRestart = now;
            if (_model is null || DurationSeconds <= 0 || loopTooSoon)
            {
                // No duration to loop from, or the loop is stalling. Stop on the last frame with
                // the transport showing Play.
                IsPlaying = false;
                if (DurationSeconds > 0)
                {
                    _suppressSeek = true;
                    // Parks the slider at the end of the pass that just finished.
                    PositionSeconds = reverse ? 0 : DurationSeconds;
                    _suppressSeek = false;
                }
                return;
            }
            // Loop: replay the clip from the start of the pass.
            var start = DirectionalStart();
            _suppressSeek = true;
            PositionSeconds = reverse ? DurationSeconds : 0;
            _suppressSeek = false;
            // A seek the model reports as failed leaves the transport showing Play.
            if (!_model.Seek(start))
            {
                IsPlaying = false;
            }
        });
    }

    private static readonly TimeSpan MinLoopInterval = TimeSpan.FromMilliseconds(250);
    private DateTime _lastLoopRestart = DateTime.MinValue;
    private string? _clipPath;

    /// <summary>
    /// For example, 75.5 s shows as 1:15.500 and 3725 s as 1:02:05.000.
    /// </summary>
    private static string Format(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss\.fff") : t.ToString(@"m\:ss\.fff");

    /// <summary>
    /// Unloading is started but not awaited.
    /// </summary>
    public override void OnDispose()
    {
        _detectionStyleService.Changed -= OnDetectionStyleChanged;
        _timer.Tick -= OnTimerTick;
        _ = UnloadAsync();
    }

    // IVideoControlSource — the clip is local, so the connection is always up.
    public string CameraName => _model?.CameraName ?? string.Empty;
    public string? StreamUri => null;
    public bool IsDrawingSupressed => false;
    public bool AreZonesEdited => false;
    public bool AreDetectionAreasEdited => false;

    public void ReportStat(string statKey, TimeSpan timeSpan)
    {
    }

    public IReadOnlyList<IDetectionLayer> DetectionLayers => _detectionLayers;

    public DetectionSelection? SelectedDetection { get; private set; }

    /// <summary>
    /// An unchanged selection raises nothing; any change redraws the overlay.
    /// </summary>
    public void SelectDetection(DetectionSelection? selection)
    {
        if (Nullable.Equals(SelectedDetection, selection))
        {
            return;
        }

        SelectedDetection = selection;
        OverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<CameraZone> Zones => _zones;
    public IReadOnlyList<CameraRect> DetectionAreas => _detectionAreas;
    public IReadOnlyList<MotionGridData> MotionGrids => _motionGrids;
    /// <summary>
    /// Resolved on every read, so style changes apply without caching.
    /// </summary>
    public DetectionBoxStyle DetectionBoxStyle => _detectionStyleService.Resolve(_cameraId);
    public bool IsConnected => true;

    /// <summary>
    /// Raised on camera, style, selection and snapshot changes, and on reset.
    /// </summary>
    public event EventHandler? OverlayChanged;
}
