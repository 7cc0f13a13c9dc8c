/*
 * Runs object detection on a live camera feed. It requests a video branch from the camera model
 * and gates each incoming frame in FeedFrame. Accepted frames go through a one-slot channel to a
 * background loop, which runs the YOLO engine under a lock and passes the boxes to the
 * ByteTracker. Each box is then checked against the selected zone with Clipper, and
 * CurrentDetectionsChanged is raised. Model loading runs asynchronously and maps its progress onto
 * ObjectDetectionState, and only the Ready state lets frames in. Pausing releases the branch and
 * swaps in a fresh engine, and a smoothed per-frame processing time keeps the branch from
 * delivering frames faster than inference can consume them.
 */
using System.Diagnostics;
using System.Drawing;
using System.Threading.Channels;
using Clipper2Lib;
using RalteRex.Common;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.ObjectDetection.Tracking;
using RalteRex.Common.Models.Statistics;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.LiveCamera.Stats;
using RalteRex.Gui.YOLO;
using NLog;

namespace RalteRex.Gui.LiveCamera;

internal class DetectionLayer : IDetectionLayer, IAsyncDisposable
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan InferenceErrorNotifyInterval = TimeSpan.FromSeconds(5);
    private readonly DetectionModel _detectionModel;
    private readonly ConfigService _configService;
    private readonly DetectionLayerStatisticsProvider _statisticsProvider;
    /// <summary>
    /// Not readonly because UnloadModel replaces the engine; Predict and that swap both hold
    /// _engineLock, so an engine is never swapped out while an inference is running on it.
    /// </summary>
    private YOLO.Yolo _yolo = new();
    private readonly object _engineLock = new();
    /// <summary>
    /// Remembers the most recent load so UnloadModel can cancel it and wait for it before disposing
    /// the engine the load was writing into.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private Task _loadTask = Task.CompletedTask;
    /// <summary>
    /// Matched by name against the camera's Zones; an empty or unmatched name means no zone
    /// applies, and every prediction is then marked active.
    /// </summary>
    public string SelectedZone { get; set; } = string.Empty;
    private DetectionResult? _currentDetections;

    /// <summary>
    /// History is cleared on camera switch, on pause and by Reset; it is updated only with results
    /// from successful inferences.
    /// </summary>
    private readonly ByteTracker _tracker = new(
        trackActivationThreshold: 0.5f,
        lowConfidenceThreshold: 0.1f,
        matchThreshold: 0.4f,
        newTrackThreshold: 0.8f,
        persistSamples: 30);

    /// <summary>
    /// Written after every Predict call, whether it succeeded or not, and read by FeedFrame to
    /// enforce ObjectDetectionInterval between inferences.
    /// </summary>
    private DateTime _lastObjectDetection = DateTime.MinValue;
    private DateTime _lastInferenceErrorNotified = DateTime.MinValue;
    /// <summary>
    /// Null means no failure is currently shown; ProcessFrameAsync clears it on the next successful
    /// inference.
    /// </summary>
    private string? _lastNotifiedInferenceError;

    // Latest-wins handoff to the inference task; the consumer disposes each frame once processed.
    private readonly Channel<IVideoFrame> _frameChannel;
    private Task? _processingTask;
    private readonly CancellationTokenSource _processingCts = new();
    /// <summary>
    /// Volatile because the processing loop writes it while FeedFrame reads it on the branch's
    /// frame thread; while it is true, new frames are rejected before reaching the channel.
    /// </summary>
    private volatile bool _isProcessing;

    private ILiveCameraModel? _cameraModel;
    private IVideoBranch? _videoFrameSource;
    private TimeSpan _objectDetectionInterval = TimeSpan.Zero;
    /// <summary>
    /// Exponential moving average of processing time in ticks, where zero means no sample yet; it
    /// is accessed through Interlocked because ApplyTeeInterval can also run from the
    /// ObjectDetectionInterval setter.
    /// </summary>
    private long _processingEmaTicks;
    private bool _isPaused;

    public DetectionLayer(DetectionModel detectionModel, ConfigService configService)
    {
        _detectionModel = detectionModel;
        _configService = configService;
        _statisticsProvider = new DetectionLayerStatisticsProvider();

        // With one slot and DropOldest, a frame still waiting is replaced by the newer one and
        // disposed through OnItemDropped, so the consumer always sees the latest frame and
        // TryWrite succeeds unless the writer is completed.
        var options = new BoundedChannelOptions(capacity: 1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true
        };
        _frameChannel = Channel.CreateBounded<IVideoFrame>(options, OnItemDropped);

        // The loop starts at once but just waits on the channel until FeedFrame writes a frame.
        StartProcessing();
    }

    public async Task SetCamera(ILiveCameraModel cameraModel)
    {
        // Switching the source restarts the tracking history.
        _tracker.Reset();

        // The old branch must go first: AttachBranch does nothing while _videoFrameSource is still
        // set.
        await ReleaseBranch();
        _cameraModel = cameraModel;
        await AttachBranch();
    }

    public event EventHandler<GstNewSampleArgs>? FrameReceived;

    private void OnVideoBranchFrameReceived(object? sender, GstNewSampleArgs e)
    {
        // Raw subscribers see every frame, even those that FeedFrame later rejects.
        FrameReceived?.Invoke(this, e);
        var frame = e.Sample;
        FeedFrame(frame);
    }

    /// <summary>
    /// A frame evicted from the channel never reaches the consumer, so it is disposed here instead.
    /// </summary>
    private void OnItemDropped(IVideoFrame frame) => frame.Dispose();

    private void StartProcessing()
    {
        _processingTask = Task.Run(ProcessFramesAsync);
    }

    private async Task ProcessFramesAsync()
    {
        try
        {
            // WaitToReadAsync returns false once the writer is completed and throws
            // OperationCanceledException when _processingCts is cancelled; both end the loop.
            while (await _frameChannel.Reader.WaitToReadAsync(_processingCts.Token))
            {
                if (_processingCts.Token.IsCancellationRequested) break;
                if (_frameChannel.Reader.TryRead(out var frame))
                {
                    var frameProcessingStarted = Stopwatch.GetTimestamp();
                    try
                    {
                        // Despite the name, the call is synchronous, so only one frame is ever in
                        // inference at a time on this loop's thread.
                        ProcessFrameAsync(frame);
                    }
                    finally
                    {
                        // The loop owns every frame it reads (FeedFrame cleared ShouldDispose), so
                        // it disposes the frame even when processing throws.
                        frame.Dispose();
                        NoteProcessingTime(Stopwatch.GetElapsedTime(frameProcessingStarted));
                        _videoFrameSource?.RefreshOutputSize();
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            _logger.Error(e, "Error in frame processing loop");
        }
    }

    private void ProcessFrameAsync(IVideoFrame frame)
    {
        try
        {
            _isProcessing = true;
            var stats = new YoloStats();
            // Areas are normalised to the frame; with none configured, a single 0,0,1,1 rectangle
            // stands for the whole frame.
            var areas = _cameraModel?.DetectionAreas ?? Array.Empty<CameraRect>();
            if (areas.Count == 0)
                areas = [new CameraRect { X = 0, Y = 0, Width = 1, Height = 1 }];
            var config = _configService.Config;
            var settings = new DetectionSettings(config.DetectionResizeMode,
                config.DetectionChannelOrder == DetectionChannelOrder.Bgr);
            DetectionResult detectionResult;

            lock (_engineLock)
            {
                // Checked inside the lock so that once IsPaused is set, a frame that passed
                // FeedFrame earlier does not start on an engine that UnloadModel is about to swap.
                if (_isPaused)
                    return;

                detectionResult = _yolo.Predict(frame, areas, stats, settings);
            }
            _lastObjectDetection = DateTime.Now;

            // A null result means the engine failed; the frame is dropped, and the error is
            // surfaced through the throttled notifier.
            if (detectionResult is null)
            {
                NotifyInferenceErrorIfAny();
                return;
            }

            // A successful inference clears any pending failure notice.
            if (_lastNotifiedInferenceError is not null)
            {
                _lastNotifiedInferenceError = null;
                // An empty string tells listeners that the previously reported error no longer
                // applies.
                InferenceErrorChanged?.Invoke(this, string.Empty);
            }

            _statisticsProvider.UpdateFromYoloStats(stats);
            ProcessDetectionResult(detectionResult);
        }
        finally
        {
            _isProcessing = false;
        }
    }

    private void ProcessDetectionResult(DetectionResult detectionResult)
    {
        var trackStopwatch = Stopwatch.StartNew();
        // The tracker runs before zone attribution and sees every prediction, active or not.
        _tracker.Update(detectionResult.Predictions, DateTime.Now);
        trackStopwatch.Stop();
        _statisticsProvider.UpdateTrackingDuration(trackStopwatch.Elapsed);

        var currentZone = ((IEnumerable<CameraZone>?)_cameraModel?.Zones ?? Array.Empty<CameraZone>())
            .FirstOrDefault(z => z.Name == SelectedZone);
        // The zone geometry only matters when there are boxes to attribute.
        if (detectionResult.Predictions.Any())
        {
            if (currentZone is not null)
            {
                // Zone polygons are converted once per result and reused for every prediction.
                var zonePaths = ZoneToPaths(currentZone);
                foreach (var prediction in detectionResult.Predictions)
                {
                    prediction.Intersections = GetInterectionsWithZone(prediction, zonePaths);
                    prediction.IsActive = GetIsPredictionActive(prediction);
                }
            }
            else
            {
                // No zone: every prediction counts as active.
                foreach (var prediction in detectionResult.Predictions)
                    prediction.IsActive = true;
            }
        }
        _currentDetections = detectionResult;
        // Raised on the processing loop's thread, not on the UI thread.
        CurrentDetectionsChanged?.Invoke(this, detectionResult);
    }

    public DetectionResult? CurrentDetections => _currentDetections;
    public DetectionModel DetectionModel => _detectionModel;

    public TimeSpan ObjectDetectionInterval
    {
        get => _objectDetectionInterval;
        set
        {
            _objectDetectionInterval = value;
            // Applied to the live branch immediately, still subject to the processing-time floor.
            ApplyTeeInterval();
        }
    }

    // The branch's minimum frame interval is the requested interval, but never less than
    // the measured processing time, so slow inference drops frames instead of queuing them.
    private void NoteProcessingTime(TimeSpan elapsed)
    {
        // Smoothed (8-sample EMA) so one stalled inference doesn't freeze the rate at the
        // floor — the floor is meant to track CURRENT throughput.
        var prev = Interlocked.Read(ref _processingEmaTicks);
        // The first sample is taken as-is; afterwards each sample moves the average an eighth of
        // the way. For example, prev 80 ms and elapsed 160 ms give 80 + 80/8 = 90 ms.
        var next = prev == 0 ? elapsed.Ticks : prev + (elapsed.Ticks - prev) / 8;
        Interlocked.Exchange(ref _processingEmaTicks, next);
        ApplyTeeInterval();
    }

    private void ApplyTeeInterval()
    {
        var branch = _videoFrameSource;
        if (branch is null)
            return;
        var floor = TimeSpan.FromTicks(Interlocked.Read(ref _processingEmaTicks));
        // Example: a requested interval of 100 ms with an average of 150 ms sets 150 ms; a
        // requested interval of 200 ms with the same average sets 200 ms.
        branch.MinFrameInterval = floor > _objectDetectionInterval ? floor : _objectDetectionInterval;
    }

    public event EventHandler<DetectionResult>? CurrentDetectionsChanged;
    public event EventHandler<string>? InferenceErrorChanged;

    /// <summary>Reports an inference failure, repeating the same error at most once per interval, so a
    /// model that was found but won't run is visible instead of silently producing no boxes.</summary>
    private void NotifyInferenceErrorIfAny()
    {
        var error = _yolo?.LastInferenceError;
        if (string.IsNullOrWhiteSpace(error)) return;
        var now = DateTime.Now;
        // A repeat of the same message within five seconds is suppressed, while a different
        // message is reported immediately.
        if (error == _lastNotifiedInferenceError && now - _lastInferenceErrorNotified < InferenceErrorNotifyInterval)
            return; // don't spam at the detection rate
        _lastNotifiedInferenceError = error;
        _lastInferenceErrorNotified = now;
        InferenceErrorChanged?.Invoke(this, error);
    }

    public ObjectDetectorState ObjectDetectionState { get; private set; }

    public float Confidence
    {
        get => _yolo.ConfidenceThreshold;
        set => _yolo.ConfidenceThreshold = value;
    }

    public string[] LabelFilter
    {
        get => _yolo.LabelFilter;
        set => _yolo.LabelFilter = value;
    }

    public event EventHandler<ObjectDetectorState>? ObjectDetectionStateChanged;
    public event EventHandler<int>? ObjectDetectionStatePercentChanged;

    /// <summary>
    /// Starts the load without awaiting it; the previous token source is only disposed, and the new
    /// one is linked to the caller's token so either side can cancel.
    /// </summary>
    public void LoadDetectionModel(CancellationToken token)
    {
        _loadCts?.Dispose();
        _loadCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        _loadTask = LoadDetectionModelAsync(_loadCts.Token);
    }

    /// <summary>
    /// State moves to ModelDownloading, then to whatever the progress stages report, and finally to
    /// Ready, NotLoaded on cancellation, or Error; FeedFrame accepts frames only in Ready.
    /// </summary>
    private async Task LoadDetectionModelAsync(CancellationToken token)
    {
        try
        {
            _statisticsProvider.ResetCounters();
            UpateObjectDetectionState(ObjectDetectorState.ModelDownloading);
            // Progress<T> posts callbacks to the captured synchronisation context, or to the
            // thread pool when there is none.
            Progress<YoloProgress> progress = new(OnLoadProgressChanged);
            await _yolo.Load(_detectionModel, progress, token);

            UpateObjectDetectionState(ObjectDetectorState.Ready);
        }
        catch (OperationCanceledException)
        {
            UpateObjectDetectionState(ObjectDetectorState.NotLoaded);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error loading detection model {0}", _detectionModel.Name);
            UpateObjectDetectionState(ObjectDetectorState.Error);
        }
    }

    private void OnLoadProgressChanged(YoloProgress progress)
    {
        _logger.Info("Yolo load progress: {0} - {1}%", progress.Stage, progress.ProgressPercent);

        // Stages not listed here leave the state unchanged, but their percentage is still reported
        // below.
        switch (progress.Stage)
        {
            case YoloLoadStage.DownloadingDependencies:
                UpateObjectDetectionState(ObjectDetectorState.DownloadingDependencies);
                break;

            case YoloLoadStage.ExtractingDependencies:
                UpateObjectDetectionState(ObjectDetectorState.ExtractingDependencies);
                break;

            case YoloLoadStage.InitializingModel:
                UpateObjectDetectionState(ObjectDetectorState.LoadingModel);
                break;
        }

        ObjectDetectionStatePercentChanged?.Invoke(this, progress.ProgressPercent);
    }

    public StatisticsProviderBase StatisticsProvider => _statisticsProvider;

    public string Name => _detectionModel.Name;

    public string EngineName => _yolo.EngineName;

    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            // Setting the same value again does nothing, so repeated pauses do not unload twice.
            if (_isPaused == value)
                return;

            _isPaused = value;
            if (value)
            {
                // The branch release is not awaited; _videoFrameSource is cleared synchronously
                // inside ReleaseBranch before its first await, so no further frames are fed.
                _ = ReleaseBranch();
                _currentDetections = null;
                _tracker.Reset();
                UnloadModel();
            }
            else
            {
                _ = AttachBranch();
                // Resuming always starts a fresh load, with no cancellation token of its own.
                LoadDetectionModel(CancellationToken.None);
            }
        }
    }

    private void UnloadModel()
    {
        // Swap in a fresh engine and dispose the old one off-thread once any pending load has finished.
        _loadCts?.Cancel();
        // Captured before the swap, because this load was writing into the engine that is being
        // replaced.
        var pendingLoad = _loadTask;
        Yolo previous;
        lock (_engineLock)
        {
            previous = _yolo;
            _yolo = new YOLO.Yolo();
        }
        UpateObjectDetectionState(ObjectDetectorState.NotLoaded);

        _ = Task.Run(async () =>
        {
            // The old engine is disposed only after its load has finished, and a failed or
            // cancelled load is ignored here.
            try { await pendingLoad.ConfigureAwait(false); }
            catch { /* cancellation / failure in the load */ }
            try { previous.Dispose(); }
            catch (Exception e) { _logger.Warn(e, "Failed to unload detection model {0}", _detectionModel.Name); }
        });
    }

    private async Task ReleaseBranch()
    {
        // The handler is removed and the field cleared before the await, so AttachBranch can run
        // while the old branch is still being disposed.
        if (_videoFrameSource is null) return;
        _videoFrameSource.FrameReceived -= OnVideoBranchFrameReceived;
        var old = _videoFrameSource;
        _videoFrameSource = null;
        await old.DisposeAsync();
    }

    private Task AttachBranch()
    {
        // Attaches only with a camera, while not paused, with a model input size known, and when
        // no branch exists yet; otherwise nothing happens.
        if (_cameraModel is null || _isPaused || _detectionModel.InputSize.IsEmpty || _videoFrameSource is not null)
            return Task.CompletedTask;

        const bool enableDiscont = false;
        // The output size is chosen per source frame by SelectDetectionFrameSize.
        var branch = _cameraModel.RequestVideoBranch(_detectionModel.InputSize, "RGBA", enableDiscont, null,
            "object-detection", true);
        _videoFrameSource = branch;
        // Called after _videoFrameSource is set, because ApplyTeeInterval does nothing while it is
        // null.
        ApplyTeeInterval();
        branch.OutputSizeSelector = SelectDetectionFrameSize;
        // Subscribed last, so the first frame arrives with the interval and size selector already
        // in place.
        branch.FrameReceived += OnVideoBranchFrameReceived;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the full camera frame while it fits the model input. Object-detection batching
    /// handles source frames larger than the model size, while detection zones still let a
    /// deployment opt into smaller regional frames when those same zones fit the model.
    /// </summary>
    private Size SelectDetectionFrameSize(Size source)
    {
        var model = _detectionModel.InputSize;
        var areas = _cameraModel?.DetectionAreas ?? Array.Empty<CameraRect>();
        if (areas.Count == 0)
            areas = [new CameraRect { X = 0, Y = 0, Width = 1, Height = 1 }];

        // Letterbox applies only when it is configured and the engine does not force stretch
        // resizing.
        var letterbox = _configService.Config.DetectionResizeMode == DetectionResizeMode.Letterbox && !_yolo.ForcesStretchResize;
        // Letterbox uses each area's fit ratio (no crop), stretch each area's fill ratio;
        // the largest ratio over all areas wins.
        if (!letterbox && areas.Count == 1 && CoversWholeFrame(areas[0]))
            return model;

        // Example with a 640x640 model and a 1920x1080 source under letterbox, whole frame: scaleX
        // 0.333 and scaleY 0.593 give min 0.333, so the size is 640x360. Under stretch with a
        // 0.5x0.5 area: 960x540 gives a max of 1.185, capped to 1, so the size is 1920x1080.
        var ratio = 0d;
        foreach (var area in areas)
        {
            // A floor of one pixel keeps a zero-width or zero-height area from dividing by zero.
            var areaW = Math.Max(1d, area.Width * source.Width);
            var areaH = Math.Max(1d, area.Height * source.Height);
            var scaleX = model.Width / areaW;
            var scaleY = model.Height / areaH;
            var arearatio = letterbox ? Math.Min(scaleX, scaleY) : Math.Max(scaleX, scaleY);
            ratio = Math.Max(ratio, arearatio);
        }

        // No branch upscaling: ratios above 1 would only inflate the buffer.
        ratio = Math.Min(ratio, 1d);

        // Ceiling keeps each side from rounding below the ratio-scaled size.
        return new Size(
            (int)Math.Ceiling(source.Width * ratio),
            (int)Math.Ceiling(source.Height * ratio));
    }

    /// <summary>
    /// Edges within 0.002 of the frame border count as covering it, so nearly full-frame rectangles
    /// still take the stretch shortcut.
    /// </summary>
    private static bool CoversWholeFrame(CameraRect area)
        => area.X <= 0.002 && area.Y <= 0.002 && area.X + area.Width >= 0.998 && area.Y + area.Height >= 0.998;

    public void FeedFrame(IVideoFrame frame)
    {
        // The cheapest checks come first; every rejected frame keeps ShouldDispose unchanged, so
        // its disposal stays with the caller.
        if (frame.IsPreroll || IsPaused)
            return;

        if (_isProcessing)
            return;

        if (ObjectDetectionState != ObjectDetectorState.Ready)
            return;

        if (DateTime.Now - _lastObjectDetection < _objectDetectionInterval)
            return;

        // On success the channel and the processing loop own the frame, so the sender must not
        // dispose it.
        if (_frameChannel.Writer.TryWrite(frame))
            frame.ShouldDispose = false;
    }

    private bool GetIsPredictionActive(Prediction prediction)
    {
        // An empty intersection has zero area and therefore gives 0 percent.
        var area = Clipper.Area(prediction.Intersections);
        var boxArea = prediction.Rect.Width * prediction.Rect.Height;
        // Example: a 100x50 box has an area of 5000; an intersection of 3000 gives 60 percent, so
        // the box is active.
        var percentInside = area * 100 / boxArea;

        // Active only when more than 50% of the box lies inside the zone.
        return percentInside > 50;
    }

    private PathsD GetInterectionsWithZone(Prediction prediction, PathsD zonePaths)
    {
        RectangleF r = prediction.Rect;
        var rectPath = new PathD(new[]
        {
            new PointD(r.X, r.Y),
            new PointD(r.Right, r.Y),
            new PointD(r.Right, r.Bottom),
            new PointD(r.X, r.Bottom)
        });

        var subject = zonePaths;
        var clip = new PathsD { rectPath };

        // The zone polygons are the subject and the box is the clip; the NonZero fill rule merges
        // overlapping zone polygons, and 4 is the decimal precision used for coordinates.
        return Clipper.Intersect(subject, clip, FillRule.NonZero, 4);
    }

    /// <summary>
    /// Each entry in Points is one polygon; a null zone or null Points yields no paths, so every
    /// box becomes inactive.
    /// </summary>
    private PathsD ZoneToPaths(CameraZone zone)
    {
        var subject = new PathsD();
        if (zone?.Points is not null)
        {
            foreach (var polygon in zone.Points)
            {
                var polygonPath = new PathD();
                foreach (var point in polygon)
                    polygonPath.Add(new PointD(point.X, point.Y));
                subject.Add(polygonPath);
            }
        }

        return subject;
    }

    private void UpateObjectDetectionState(ObjectDetectorState state)
    {
        // Repeated states are ignored, so statistics, log and event fire only on real transitions.
        if (state == ObjectDetectionState)
            return;

        // Statistics are updated before the property changes and the event fires.
        _statisticsProvider.UpdateObjectDetectionState(state);

        ObjectDetectionState = state;
        _logger.Info("Updated object detection state to {0}", state);
        ObjectDetectionStateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Clears results and tracking history only; the branch and the loaded model stay as they are.
    /// </summary>
    public void Reset()
    {
        _currentDetections = null;
        _tracker.Reset();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The loop is cancelled and awaited before anything else is disposed, so no inference
            // is still using the engine or the statistics provider.
            _processingCts.Cancel();
            if (_processingTask is not null)
                await _processingTask;
        }
        finally
        {
            _processingCts.Dispose();
            _frameChannel.Writer.Complete();
        }

        await ReleaseBranch();
        _statisticsProvider.Dispose();
        _yolo.Dispose();
    }
}
