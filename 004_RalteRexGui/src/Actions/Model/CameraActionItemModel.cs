/*
 * Binds one camera to a group of triggers and drives a set of actions on and off from their
 * combined result. It holds a camera lease from the repository. It keeps per-owner detection
 * layers and motion grids and moves them onto whichever camera is current. When the group turns
 * true it logs a camera event and queues it for each record-video action. When such an action
 * reports a finished video, that event is dequeued and the video, plus a JSON detection track cut
 * from a rolling 120 s snapshot buffer, is attached to it. Initalize builds models from config,
 * Start loads the camera and starts a 100 ms tick, and DisposeAsync tears everything down.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Text.Json;
using Autofac;
using RalteRex.Common.Actions;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Gui.Actions.Services;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.Events;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.Services;
using NLog;
using DetectionLayerImpl = RalteRex.Gui.LiveCamera.DetectionLayer;
namespace RalteRex.Gui.Actions.Model;

using Common.Configuration;
using Common.Models.ObjectDetection;
using Common.Plugin;

public class CameraActionItemModel : IAsyncDisposable , ICameraInterface
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Snapshots whose local receive time is older than this window before the newest capture are
    /// trimmed, so a clip can only get detections from roughly the last two minutes.
    /// </summary>
    private static readonly TimeSpan _detectionBufferWindow = TimeSpan.FromSeconds(120);
    private static readonly JsonSerializerOptions _detectionJsonOptions = new() { WriteIndented = false };
    private readonly ActionItemConfig _actionItemConfig;
    private readonly CameraRepository _cameraRepository;
    private readonly PluginsService _pluginsService;
    private readonly ActionsResolver _actionsResolver;
    private readonly EventLogService _eventLogService;
    private readonly ConfigService _configService;
    private LiveCameraModel? _cameraModel;
    private CameraEvent? _lastEvent;
    private const string RecordVideoActionKey = "record-video";
    /// <summary>
    /// Last combined result pushed to the actions; actions are only updated when a recomputed
    /// result differs from it.
    /// </summary>
    private bool _currentTriggerGroupResult = false;
    private Timer? _tickTimer;
    private bool _isEnabled;
    private readonly List<TriggerBaseModel> _trigers = [];
    private readonly List<ActionBaseModel> _actions = [];
    /// <summary>
    /// For each record-video action, a FIFO of logged events waiting for a video: one is enqueued
    /// per activation and one is dequeued per VideoRecorded.
    /// </summary>
    private readonly ConcurrentDictionary<ActionBaseModel, ConcurrentQueue<CameraEvent>> _recordingEventByAction = new();
    /// <summary>
    /// Actions whose definition key is record-video; if this set is empty, no detection snapshots
    /// are buffered at all.
    /// </summary>
    private readonly HashSet<ActionBaseModel> _recordingActions = [];
    private readonly object _detectionBufferLock = new();
    /// <summary>
    /// Entries of (local receive time, optional frame timestamp, predictions), oldest first; read
    /// and written only under _detectionBufferLock.
    /// </summary>
    private readonly LinkedList<(DateTime ReceivedAt, DateTime? FrameTimestamp, List<PredictionDto> Predictions)> _detectionBuffer = new();
    /// <summary>
    /// Layers keyed by owner id outlive camera switches: UpdateCamera removes them from the old
    /// camera and adds them to the new one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IDetectionLayer> _detectionLayers = new();
    /// <summary>
    /// Kept here so the grids can be replayed onto a camera acquired later.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MotionGridData> _motionGrids = new();
    /// <summary>
    /// Guid.Empty stands for no camera, and UpdateCamera then acquires nothing.
    /// </summary>
    private Guid _cameraId;
    public string CameraName => _cameraModel?.CameraName ?? "[no camera]";
    public bool IsCameraSelected => _cameraModel != null;
    public ActionItemConfig Config => _actionItemConfig;
    public LiveCameraModel? CameraModel => _cameraModel;
    public event EventHandler<TriggerResultArgs>? TriggerResultChanged;
    public event EventHandler<ActionActivationArgs>? ActionIsActivatedChanged;
    public event EventHandler<LiveCameraModel?>? CameraChanged;
    public event EventHandler? ZonesUpdated;
    public event EventHandler? TriggersChanged;
    public event EventHandler? ActionsChanged;
    public event EventHandler? StateChanged;

    /// <summary>
    /// Autofac delegate factory: callers pass only the config, and the container supplies the other
    /// constructor arguments.
    /// </summary>
    public delegate CameraActionItemModel Factory(ActionItemConfig actionItemConfig);

    private TriggerEvaluation _triggerEvaluation;
    public TriggerEvaluation TriggerEvaluation
    {
        get => _triggerEvaluation;
        // Changing the evaluation mode recomputes the gate and the group result at once, so
        // actions can switch on or off from this setter.
        set
        {
            if (_triggerEvaluation == value)
                return;
            _triggerEvaluation = value;
            UpdateTriggerGroupResult();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public bool IsExpanded { get; set; }

    public CameraActionItemModel(ActionItemConfig actionItemConfig, CameraRepository cameraRepository, PluginsService pluginsService,
        ActionsResolver actionsResolver, EventLogService eventLogService, ConfigService configService)
    {
        _actionItemConfig = actionItemConfig;
        _cameraRepository = cameraRepository;
        _pluginsService = pluginsService;
        _actionsResolver = actionsResolver;
        _eventLogService = eventLogService;
        _configService = configService;
        _triggerEvaluation = actionItemConfig.TriggerEvaluation;
        IsExpanded = actionItemConfig.IsViewExpanded;
        _isEnabled = actionItemConfig.IsEnabled;
        _cameraId = actionItemConfig.CameraId ?? Guid.Empty;
    }

    public IReadOnlyCollection<TriggerBaseModel> Triggers => _trigers;
    public IReadOnlyCollection<ActionBaseModel> Actions => _actions;
    public Guid CameraId => _cameraId;
    public bool IsEnabled => _isEnabled;

    /// <summary>
    /// Builds trigger and action models by matching each config's exact runtime type to a plugin
    /// definition; unmatched entries are logged and skipped, so GetConfig later omits them. Nothing
    /// is loaded and no camera is started here; Start does that.
    /// </summary>
    public void Initalize()
    {
        foreach (var triggerConfig in _actionItemConfig.Triggers)
        {
            var triggerDefinition =
                _pluginsService.Triggers.FirstOrDefault(t => t.ConfigType == triggerConfig.GetType());

            if (triggerDefinition == null)
            {
                _logger.Error($"Trigger definition {triggerConfig.GetType()} not found");
                continue;
            }

            AddTrigger(triggerConfig, triggerDefinition);
        }

        foreach (var actionConfig in _actionItemConfig.Actions)
        {
            var actionDefinition =
                _pluginsService.Actions.FirstOrDefault(a => a.ConfigType == actionConfig.GetType());

            if (actionDefinition == null)
            {
                _logger.Error($"Action definition {actionConfig.GetType()} not found");
                continue;
            }

            AddAction(actionConfig, actionDefinition);
        }
    }

    public IReadOnlyList<string> Zones => _cameraModel
        ?.Zones?.Select(z => z.Name)
        .ToList() ?? [];

    public CameraZone? GetZoneByName(string name) => _cameraModel?.Zones?.FirstOrDefault(z => z.Name == name);

    /// <summary>
    /// Enabling with no triggers leaves the camera off; AddTrigger starts it later. Disabling
    /// releases the camera and unloads triggers. The final recompute matters because the group
    /// result includes _isEnabled, so disabling turns active actions off.
    /// </summary>
    public async Task UpdateIsEnabled(bool isEnabled)
    {
        if (_isEnabled == isEnabled)
            return;

        _isEnabled = isEnabled;

        StateChanged?.Invoke(this, EventArgs.Empty);

        if (isEnabled)
        {
            // start the camera only when there are triggers to evaluate
            if (_trigers.Count > 0)
            {
                await UpdateCamera(_cameraId);
                foreach (var triggerModel in Triggers)
                    await triggerModel.Load(CancellationToken.None);
            }
        }
        else
        {
            await UpdateCamera(Guid.Empty);
            foreach (var triggerModel in Triggers)
                await triggerModel.Unload();
        }

        UpdateTriggerGroupResult();
    }

    /// <summary>
    /// The timer is created whether or not the item is enabled; it fires at once and then every 100
    /// ms.
    /// </summary>
    public async Task Start()
    {
        if (_isEnabled && _trigers.Count > 0)
        {
            await UpdateCamera(_cameraId);
            foreach (var triggerModel in Triggers)
                await triggerModel.Load(CancellationToken.None);
        }

        _tickTimer = new Timer((_) => Tick100Ms(), null, 0, 100);
    }

    /// <summary>
    /// Switches straight away whatever _isEnabled is; passing Guid.Empty just releases the current
    /// camera.
    /// </summary>
    public async Task<LiveCameraModel?> SetCamera(Guid cameraId)
    {
        _cameraId = cameraId;
        return await UpdateCamera(_cameraId);
    }

    /// <summary>
    /// Resets the layers, detaches them and the zone handler from the old camera, and releases its
    /// lease before acquiring the new one. Layers and grids are then reattached, so owners never
    /// have to re-register after a switch.
    /// </summary>
    private async Task<LiveCameraModel?> UpdateCamera(Guid cameraId)
    {
        foreach (var detectionLayer in _detectionLayers.Values)
            detectionLayer.Reset();

        if (_cameraModel != null)
        {
            _cameraModel.ZonesUpdated -= OnZonesUpdated;
            _logger.Info("Detection layers: {0}", string.Join(",", _detectionLayers.Select(d => d.Key)));
            foreach (var detectionLayer in _detectionLayers.Values)
                await _cameraModel.RemoveDetectionLayer(detectionLayer);

            await _cameraRepository.ReleaseCamera(_cameraModel.CameraId);
            _cameraModel = null;
            ZonesUpdated?.Invoke(this, EventArgs.Empty);
            // _cameraModel is already null here, so listeners are told there is no camera.
            CameraChanged?.Invoke(this, _cameraModel);
        }

        if (cameraId == Guid.Empty)
            return null;

        _logger.Info("Starting camera {0}", new { cameraId });
        // The repository can hand the model to CameraCreated, which sets the field and raises the
        // change events; the returned value then overwrites the field.
        _cameraModel = await _cameraRepository.GetAndStart(cameraId, CameraCreated);
        _logger.Info("Started camera: {0}", new { cameraId, _cameraModel?.CameraName });

        if (_cameraModel != null)
        {
            _cameraModel.ZonesUpdated += OnZonesUpdated;
            foreach (var detectionLayer in _detectionLayers.Values)
                await _cameraModel.AddDetectionLayer(detectionLayer);

            foreach (var (ownerId, grid) in _motionGrids)
                _cameraModel.SetMotionGrid(ownerId, grid);
        }

        return _cameraModel;
    }

    private void OnZonesUpdated(object? sender, EventArgs e)
    {
        ZonesUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void CameraCreated(LiveCameraModel liveCameraModel)
    {
        _cameraModel = liveCameraModel;
        ZonesUpdated?.Invoke(this, EventArgs.Empty);
        CameraChanged?.Invoke(this, liveCameraModel);
    }

    /// <summary>
    /// Builds a fresh config from live state; only the triggers and actions that were resolved are
    /// included.
    /// </summary>
    internal ActionItemConfig GetConfig()
    {
        return new ActionItemConfig
        {
            CameraId = _cameraId,
            IsViewExpanded = IsExpanded,
            IsEnabled = _isEnabled,
            TriggerEvaluation = TriggerEvaluation,
            Triggers = _trigers.Select(t => t.GetConfig()).ToConfigList(),
            Actions = _actions.Select(a => a.GetConfig()).ToConfigList()
        };
    }

    /// <summary>
    /// Unlike the string AddAction, an unknown key throws. The default config gets the current
    /// camera, which may be null.
    /// </summary>
    internal async Task<TriggerBaseModel> AddTrigger(string triggerKey)
    {
        var triggerDefinition = _pluginsService.Triggers.FirstOrDefault(t => t.Key == triggerKey);
        if (triggerDefinition == null)
            throw new InvalidOperationException("Trigger " + triggerKey + " not found");

        var defaultConfig = triggerDefinition.DefaultConfigFunc(_cameraModel);
        var trigger = AddTrigger(defaultConfig, triggerDefinition);

        // Covers the case where the item was enabled while it had no triggers, so no camera was
        // started then.
        if (_isEnabled && _cameraModel == null)
            await UpdateCamera(_cameraId);

        await trigger.Load(CancellationToken.None);
        return trigger;
    }

    internal ActionBaseModel? AddAction(string actionKey)
    {
        var actionDefinition = _pluginsService.Actions.FirstOrDefault(a => a.Key == actionKey);
        if (actionDefinition == null)
        {
            _logger.Error("Action " + actionKey + " not found");
            return null;
        }

        var defaultConfig = actionDefinition.DefaultConfigFunc();
        return AddAction(defaultConfig, actionDefinition);
    }

    /// <summary>
    /// Handlers are wired before the action joins the list, and record-video actions are registered
    /// so later activations queue events for them.
    /// </summary>
    private ActionBaseModel AddAction(ActionConfigBase defaultConfig, ActionDefinition definition)
    {
        var actionModel = _actionsResolver.ResolveActionModel(definition, defaultConfig, this);
        actionModel.IsActivatedChanged += OnActionIsActivatedChanged;
        actionModel.VideoRecorded += OnActionVideoRecorded;

        if (definition.Key == RecordVideoActionKey)
            _recordingActions.Add(actionModel);

        _actions.Add(actionModel);

        // the group is already active, so let the action know right away;
        // there will be no further transition to deliver otherwise
        if (_currentTriggerGroupResult)
        {
            // Same rule as in UpdateTriggerGroupResult: the first trigger in list order that has a
            // frame timestamp supplies it, otherwise null.
            var frameTimestamp = _trigers.FirstOrDefault(t => t.LastFrameTimestamp != null)?.LastFrameTimestamp;
            QueueRecordingEvent(actionModel);
            actionModel.UpdateIsActivated(true, frameTimestamp);
        }

        ActionsChanged?.Invoke(this, EventArgs.Empty);
        return actionModel;
    }

    /// <summary>
    /// Dropping the pending queue means a later VideoRecorded from this action finds nothing to
    /// attach to.
    /// </summary>
    internal void RemoveAction(ActionBaseModel action)
    {
        action.IsActivatedChanged -= OnActionIsActivatedChanged;
        action.VideoRecorded -= OnActionVideoRecorded;
        _recordingEventByAction.TryRemove(action, out _);
        _recordingActions.Remove(action);
        action.Dispose();
        _actions.Remove(action);
        ActionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnActionIsActivatedChanged(object? sender, bool e)
    {
        if (sender == null)
            return;

        ActionIsActivatedChanged?.Invoke(this, new ActionActivationArgs((ActionBaseModel)sender, e));
    }

    /// <summary>
    /// Does nothing when the last activation logged no event, which happens when no camera was
    /// attached, or when the action is not a recording action.
    /// </summary>
    private void QueueRecordingEvent(ActionBaseModel action)
    {
        if (_lastEvent == null || !_recordingActions.Contains(action))
            return;

        _recordingEventByAction.GetOrAdd(action, _ => new ConcurrentQueue<CameraEvent>()).Enqueue(_lastEvent);
    }

    private void OnActionVideoRecorded(object? sender, VideoRecordedEventArgs args)
    {
        if (sender is not ActionBaseModel action)
            return;

        // one queued event per stop, in the same order
        if (!_recordingEventByAction.TryGetValue(action, out var queue) || !queue.TryDequeue(out var eventItem))
            return;

        // If no event was queued, the method returned above, so no track file is written and no
        // video is attached.
        var trackPath = WriteDetectionTrack(args);
        _eventLogService.AttachVideo(eventItem.Id, args.Path, trackPath);
    }

    /// <summary>
    /// Writes the detections captured over the clip window next to the video.
    /// </summary>
    private string? WriteDetectionTrack(VideoRecordedEventArgs args)
    {
        try
        {
            List<(DateTime ReceivedAt, DateTime? FrameTimestamp, List<PredictionDto> Predictions)> snapshot;
            // The buffer is copied under the lock so filtering and file I/O run without holding
            // it.
            lock (_detectionBufferLock)
                snapshot = _detectionBuffer.ToList();

            // detections arrived on the live clock; back them onto the video clock through
            // the drift measured at the clip start
            var start = args.ClipStartVideo ?? args.ClipStartLocal;
            var end = args.ClipEndVideo ?? args.ClipEndLocal;
            var useVideoBase = args.ClipStartVideo != null;
            // Example: ClipStartLocal 12:00:00.000 and ClipStartVideo 12:00:00.400 give a skew of
            // +400 ms, so a snapshot without a frame timestamp received at 12:00:05.000 lands at
            // 12:00:05.400, an offset of 5.4 s. Snapshots with a frame timestamp use it as is.
            // Without ClipStartVideo, local receive times and local clip bounds are used.
            var skew = args.ClipStartVideo == null ? TimeSpan.Zero : args.ClipStartVideo.Value - args.ClipStartLocal;
            var converted = 0;

            // The window is inclusive at both ends; offsets are seconds from start, sorted
            // ascending.
            List<DetectionFrameDto> frames = snapshot
                .Select(s =>
                {
                    if (!useVideoBase)
                        return (Time: s.ReceivedAt, Predictions: s.Predictions);
                    if (s.FrameTimestamp is { } frameTime)
                        return (Time: frameTime, Predictions: s.Predictions);
                    converted++;
                    return (Time: s.ReceivedAt + skew, Predictions: s.Predictions);
                })
                .Where(s => s.Time >= start && s.Time <= end)
                .Select(s => new DetectionFrameDto
                {
                    OffsetSeconds = (s.Time - start).TotalSeconds,
                    Predictions = s.Predictions
                })
                .OrderBy(f => f.OffsetSeconds)
                .ToList();

            // If no snapshot reaches start, this is the default tuple, so the log shows "none" and
            // DateTime.MinValue.
            var diag = snapshot.FirstOrDefault(x => (useVideoBase ? (x.FrameTimestamp ?? x.ReceivedAt + skew) : x.ReceivedAt) >= start);
            _logger.Info(
                "Detection track for {0}: {1} of {2} snapshots in window, base={3}, skew={4:F0} ms, {5} without a frame timestamp. Clip starts {6:HH:mm:ss.fff}; first snapshot video={7}, local={8:HH:mm:ss.fff}, offset={9:F3}s",
                Path.GetFileName(args.Path), frames.Count, snapshot.Count, useVideoBase ? "video" : "local",
                skew.TotalMilliseconds, converted, start, diag.FrameTimestamp?.ToString("HH:mm:ss.fff") ?? "none", diag.ReceivedAt, frames.Count > 0 ? frames[0].OffsetSeconds : -1);
            // Zones, areas and grids are read from the camera at write time, not as they were
            // during the clip.
            var track = new EventDetectionTrack
            {
                Frames = frames,
                Zones = _cameraModel?.Zones?.ToList() ?? [],
                DetectionAreas = _cameraModel?.DetectionAreas?.ToList() ?? [],
                MotionGrids = (_cameraModel?.MotionGrids ?? [])
                    .Select(MotionGridDto.FromMotionGrid)
                    .ToList()
            };

            if (frames.Count > 0)
                _logger.Info("Detection track span {0:F1}..{1:F1} s of a {2:F1} s clip", frames[0].OffsetSeconds, frames[^1].OffsetSeconds, (end - start).TotalSeconds);

            // Example: clip.mp4 gets clip.mp4.detections.json beside it.
            var trackPath = args.Path + ".detections.json";
            File.WriteAllText(trackPath, JsonSerializer.Serialize(track, _detectionJsonOptions));
            return trackPath;
        }
        catch (Exception ex)
        {
            // The video is still attached, but with a null track path.
            _logger.Error(ex, "Failed to write detection track for {0}", args.Path);
            return null;
        }
    }

    /// <summary>
    /// Collects one snapshot of all current detections.
    /// </summary>
    private void OnDetectionCaptured(object? sender, DetectionResult e)
    {
        // only recording actions read the buffer
        if (_recordingActions.Count == 0)
            return;

        // The receive time is local DateTime.Now, and trimming uses it rather than the frame
        // timestamp.
        var now = DateTime.Now;
        var predictions = e.Predictions.Select(PredictionDto.FromPrediction).ToList();

        lock (_detectionBufferLock)
        {
            _detectionBuffer.AddLast((now, e.FrameTimestamp, predictions));

            // keep only what could still belong to a clip
            var cutoff = now - _detectionBufferWindow;
            // Example: a capture at 12:02:00 drops everything received before 12:00:00.
            while (_detectionBuffer.First is { } oldest && oldest.Value.ReceivedAt < cutoff)
                _detectionBuffer.RemoveFirst();
        }
    }

    /// <summary>
    /// Recomputes the group at once, so under All a new trigger whose Result is false turns active
    /// actions off. The trigger is not loaded here.
    /// </summary>
    internal TriggerBaseModel AddTrigger(ActionTriggerConfigBase triggerConfigBase,
        TriggerDefinition triggerDefinition)
    {
        var trigger = _actionsResolver.ResolveTriggerModel(triggerDefinition, triggerConfigBase, this);
        _trigers.Add(trigger);
        trigger.ResultChanged += OnTriggerResultChanged;
        UpdateTriggerGroupResult();
        TriggersChanged?.Invoke(this, EventArgs.Empty);
        return trigger;
    }

    /// <summary>
    /// The group is recomputed before disposal; under Any, removing the only true trigger turns
    /// actions off.
    /// </summary>
    internal async Task RemoveTrigger(TriggerBaseModel trigger)
    {
        trigger.ResultChanged -= OnTriggerResultChanged;
        _trigers.Remove(trigger);
        UpdateTriggerGroupResult();
        TriggersChanged?.Invoke(this, EventArgs.Empty);
        await trigger.DisposeAsync();
    }

    private void OnTriggerResultChanged(object? sender, bool e)
    {
        if (sender == null)
            return;

        // Recomputed before forwarding, so listeners see the actions already updated.
        UpdateTriggerGroupResult();
        TriggerResultChanged?.Invoke(this, new TriggerResultArgs((TriggerBaseModel)sender, e));
    }

    /// <summary>
    /// Under All, a false IsZeroCost trigger already makes the group false, so the other triggers'
    /// layers can pause. With no zero-cost triggers, All over an empty set opens the gate. Under
    /// Any it is always open.
    /// </summary>
    private bool IsGateOpen()
    {
        if (TriggerEvaluation == TriggerEvaluation.All)
            return _trigers.Where(t => t.IsZeroCost).All(t => t.Result);

        return true;
    }

    /// <summary>
    /// A layer pauses when the gate is shut and its owner is not a zero-cost trigger, or no trigger
    /// has its id. The result is false with no triggers, where All over an empty set would be true,
    /// and false when disabled. Example: under All, A true and B false give false; when B turns
    /// true, an event is logged and queued and actions activate.
    /// </summary>
    private void UpdateTriggerGroupResult()
    {
        var gateOpen = IsGateOpen();

        foreach (var (ownerId, detectionLayer) in _detectionLayers)
        {
            var owner = _trigers.FirstOrDefault(t => t.Id == ownerId);
            detectionLayer.IsPaused = !gateOpen && (owner == null || !owner.IsZeroCost);
        }

        var triggersResult = TriggerEvaluation == TriggerEvaluation.All
            ? _trigers.All(t => t.Result)
            : _trigers.Any(t => t.Result);

        var groupResult = triggersResult && _trigers.Any() && _isEnabled;
        if (_currentTriggerGroupResult == groupResult)
            return;

        var frameTimestamp = _trigers.FirstOrDefault(t => t.LastFrameTimestamp != null)?.LastFrameTimestamp;
        _currentTriggerGroupResult = groupResult;

        // _lastEvent changes only on a rising edge; on a falling edge it keeps the previous event.
        if (groupResult)
            _lastEvent = LogEvent();

        foreach (var action in _actions)
        {
            if (groupResult)
            {
                _logger.Info("Enter action: {0}", action);
                QueueRecordingEvent(action);
            }
            else
            {
                _logger.Info("Exit action: {0}", action);
            }

            action.UpdateIsActivated(groupResult, frameTimestamp);
        }
    }

    /// <summary>
    /// Returns null without a camera. Event types use the plugin's Name for the trigger model type,
    /// falling back to the class name. Detections sharing label, region and direction collapse to
    /// the first one.
    /// </summary>
    private CameraEvent? LogEvent()
    {
        if (_cameraModel == null)
            return null;

        var activeTriggers = _trigers.Where(t => t.Result).ToList();

        var eventTypes = activeTriggers
            .Select(t => _pluginsService.Triggers.FirstOrDefault(d => d.ModelType == t.GetType())?.Name ?? t.GetType().Name)
            .Distinct()
            .ToList();

        var objectTypes = activeTriggers
            .SelectMany(t => t.ActiveObjectLabels)
            .Distinct()
            .ToList();

        var detections = activeTriggers
            .SelectMany(t => t.ActiveRegions)
            .Select(r => new EventDetectionInfo
            {
                Label = r.Label,
                Region = FrameRegion.Describe(r.CenterX, r.CenterY),
                Direction = FrameRegion.DescribeMovement(r.VelocityX, r.VelocityY) ?? string.Empty
            })
            .GroupBy(d => (d.Label, d.Region, d.Direction))
            .Select(g => g.First())
            .ToList();

        return _eventLogService.Add(new CameraEvent
        {
            Timestamp = DateTime.Now,
            CameraId = _cameraModel.CameraId,
            CameraName = _cameraModel.CameraName,
            EventTypes = eventTypes,
            ObjectTypes = objectTypes,
            Detections = detections
        });
    }

    /// <summary>
    /// Holds one layer per owner and reuses it on later calls. If another call added one first,
    /// this instance is disposed and the stored one returned. Only a newly added layer is
    /// subscribed and gets its initial pause state.
    /// </summary>
    public async Task<IDetectionLayer?> AddDetectionLayer(Guid ownerId, DetectionModel model)
    {
        if (!_detectionLayers.TryGetValue(ownerId, out var detectionLayer))
        {
            detectionLayer = new DetectionLayerImpl(model, _configService);
            if (!_detectionLayers.TryAdd(ownerId, detectionLayer))
            {
                await ((IAsyncDisposable)detectionLayer).DisposeAsync();
                _detectionLayers.TryGetValue(ownerId, out detectionLayer);
            }
            else
            {
                detectionLayer.CurrentDetectionsChanged += OnDetectionCaptured;
                detectionLayer.IsPaused = !IsGateOpen();
            }
        }

        if (_cameraModel != null && detectionLayer != null)
            await _cameraModel.AddDetectionLayer(detectionLayer);

        return detectionLayer;
    }

    /// <summary>
    /// Unknown owners are ignored. The layer is unsubscribed, detached and then disposed, in that
    /// order.
    /// </summary>
    public async Task UnloadDetectionLayer(Guid ownerId)
    {
        _detectionLayers.TryRemove(ownerId, out var detectionLayer);
        if (detectionLayer == null)
            return;

        detectionLayer.CurrentDetectionsChanged -= OnDetectionCaptured;
        if (_cameraModel != null)
            await _cameraModel.RemoveDetectionLayer(detectionLayer);

        await ((IAsyncDisposable)detectionLayer).DisposeAsync();
    }

    /// <summary>
    /// A null grid removes the stored entry but is still passed to the current camera.
    /// </summary>
    public void SetMotionGrid(Guid ownerId, MotionGridData? grid)
    {
        if (grid != null)
            _motionGrids[ownerId] = grid;
        else
            _motionGrids.TryRemove(ownerId, out _);

        _cameraModel?.SetMotionGrid(ownerId, grid);
    }

    public IReadOnlyList<MotionGridData> MotionGrids => [.. _motionGrids.Values];

    /// <summary>
    /// Returns null without a camera; the branch is always requested as RGB.
    /// </summary>
    public IVideoBranch? RequestVideoBranch(Guid ownerId, Size size, string purpose = "video", bool exclusive = false)
    {
        return _cameraModel?.RequestVideoBranch(size, "RGB", false, null, purpose, exclusive);
    }

    /// <summary>
    /// The camera call runs on the thread pool and the caller is not awaited on it; without a
    /// camera it does nothing.
    /// </summary>
    public async void StartRecording(string? path = null)
    {
        await Task.Run(() => _cameraModel?.StartRecording());
    }

    public async void StopRecording()
    {
        await Task.Run(() => _cameraModel?.StopRecording());
    }

    /// <summary>
    /// Null when no camera is attached; otherwise the camera's result is returned.
    /// </summary>
    public async Task<DateTime?> ExtractClipAsync(DateTime from, DateTime to, string outputPath)
    {
        if (_cameraModel == null)
            return null;

        return await _cameraModel.ExtractClipAsync(from, to, outputPath);
    }

    private void Tick100Ms()
    {
        // Zero-cost triggers tick first; the array copy keeps the loop unaffected if the list
        // changes during a tick.
        foreach (var trigger in _trigers.OrderByDescending(t => t.IsZeroCost).ToArray())
            trigger.OnTick100Ms();
    }

    public async ValueTask DisposeAsync()
    {
        // The timer stops first so no tick reaches triggers that are being disposed.
        _tickTimer?.Dispose();

        if (_cameraModel != null)
            await _cameraRepository.ReleaseCamera(_cameraModel.CameraId);

        // The lists are copied because RemoveTrigger and RemoveAction remove from them.
        foreach (var trigger in _trigers.ToArray())
            await RemoveTrigger(trigger);

        foreach (var action in _actions.ToArray())
            RemoveAction(action);
    }
}
