/*
 * Turns a camera's object-detection results into an on/off trigger result. Loading a model adds a
 * detection layer to the camera, pushes this trigger's settings into it and subscribes to its
 * events. Each detection change or 100 ms tick runs Update, which filters predictions by size and
 * motion and switches the result on at once or off after a delay. While active, the layer's
 * inference interval is zero; after deactivation, it is the configured interval again. Settings
 * come from and go back to ObjectDetectedTriggerConfig, and forwarding setters reach the layer
 * only while one is loaded.
 */
using RalteRex.Common.Actions;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.ObjectDetection.Tracking;
using RalteRex.Common.Services;
using NLog;
using System.Drawing;

namespace RalteRex.CommonPlugins.Triggers.ObjectDetected;

internal class ObjectDetectedTriggerModel : TriggerBaseModel
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Replaced wholesale by Update on every frame with matching detections; exposed read-only
    /// through ActiveObjectLabels.
    /// </summary>
    private string[] _activeObjectLabels = Array.Empty<string>();
    private IReadOnlyList<DetectedRegion> _activeRegions = Array.Empty<DetectedRegion>();

    /// <summary>
    /// Set only at the end of the constructor; until then LoadDetectionModel records the model id
    /// and returns without touching the camera.
    /// </summary>
    private bool _isInitialized;
    private float _minimumConfidence;
    private string _modelId;
    private int _minimumActivationTime;
    private int _detectionInterval;
    /// <summary>
    /// Null until the first matching detection; the timed deactivation path cannot fire while it is
    /// null.
    /// </summary>
    private DateTime? _lastDetectionTime;
    private string[] _selectedObjects = Array.Empty<string>();
    private string _selectedZone = string.Empty;

    /// <summary>
    /// Size bounds are in the same normalized units as Prediction.Rect, and each bound applies only
    /// when its flag is set.
    /// </summary>
    private bool _minimumSizeSpecified;
    private bool _maximumSizeSpecified;
    private float _minimumSizeWidth;
    private float _minimumSizeHeight;
    private float _maximumSizeWidth;
    private float _maximumSizeHeight;
    private bool _movingObjectsOnly;
    private float _movementThreshold;

    // Filters parked objects. Separate from the layer's tracking so object-count zone events are unaffected.
    private readonly ParkedObjectFilter _parkedObjects = new();

    /// <summary>
    /// Linked to the token passed to LoadDetectionModel so either that token or
    /// CancelDetectionModelLoad can stop a model load.
    /// </summary>
    private CancellationTokenSource _loadDetectionModelCts;
    private IDetectionLayer _detectionLayer;
    private readonly DetectionModelProvider _detectionModelProvider;

    public ObjectDetectedTriggerModel(
        ObjectDetectedTriggerConfig config,
        ICameraInterface cameraInterface,
        DetectionModelProvider detectionModelProvider) : base(cameraInterface)
    {
        MinimumConfidence = config.MinimumConfidence;
        SelectedObjects = config.Objects.ToArray();
        SelectedZone = config.SelectedZone;
        // With no camera selected, the zones saved by GetConfig are used so the zone list survives
        // a camera change.
        Zones = cameraInterface.IsCameraSelected ? cameraInterface.Zones : config.ZonesFromLastCamera;
        State = ObjectDetectorState.Idle;
        Id = config.Id;
        _minimumActivationTime = config.MinimumActivationTime;
        _detectionModelProvider = detectionModelProvider;
        _modelId = config.ModelId;
        _detectionInterval = config.DetectionInterval;
        InvertOutput = config.InvertOutput;

        _minimumSizeSpecified = config.MinimumSizeSpecified;
        _maximumSizeSpecified = config.MaximumSizeSpecified;
        _minimumSizeWidth = config.MinimumSizeWidth;
        _minimumSizeHeight = config.MinimumSizeHeight;
        _maximumSizeWidth = config.MaximumSizeWidth;
        _maximumSizeHeight = config.MaximumSizeHeight;
        _movingObjectsOnly = config.MovingObjectsOnly;
        _movementThreshold = config.MovementThreshold;

        // Sets the initial result to inactive before any layer exists; the ZonesUpdated
        // subscription is undone in DisposeAsync.
        UpdateResult(forceActive: false);
        _cameraInterface.ZonesUpdated += OnZonesUpdated;

        _isInitialized = true;
    }

    /// <summary>
    /// Zones are refreshed only while a camera is selected, but listeners are notified in both
    /// cases.
    /// </summary>
    private void OnZonesUpdated(object sender, EventArgs e)
    {
        if (_cameraInterface.IsCameraSelected)
        {
            Zones = _cameraInterface.Zones;
        }
        ZonesUpdated?.Invoke(this, EventArgs.Empty);
    }


    public string ModelId => _modelId;
    public override IReadOnlyList<string> ActiveObjectLabels => _activeObjectLabels;
    public override IReadOnlyList<DetectedRegion> ActiveRegions => _activeRegions;
    public ObjectDetectorState State { get; private set; }
    public event EventHandler<ObjectDetectorState> StateChanged;
    public event EventHandler<int> StateProgressChanged;
    public event EventHandler<string> InferenceErrorChanged;

    public IReadOnlyList<string> Zones { get; set; }
    public event EventHandler ZonesUpdated;

    /* =========================
     * Initialization
     * ========================= */
    public override async Task Load(CancellationToken token)
    {
        // A null id or an id the provider no longer offers leaves the trigger without a layer, and
        // State stays as it is.
        if (_modelId == null)
            return;

        var model = _detectionModelProvider.AvailableDetectionModels
            .FirstOrDefault(m => m.Id == _modelId);

        if (model == null)
            return;

        await LoadDetectionModel(model, token);
    }

    public override async Task Unload()
    {
        await _cameraInterface.UnloadDetectionLayer(Id);
    }

    public async Task LoadDetectionModel(DetectionModel model, CancellationToken token)
    {
        // Recorded before the initialization guard so GetConfig reports the requested model even
        // if no layer is created.
        _modelId = model?.Id;

        if (!_isInitialized)
            return;

        // Handlers are detached before the old layer is unloaded so it cannot call back into this
        // trigger during or after removal.
        if (_detectionLayer != null)
        {
            _detectionLayer.CurrentDetectionsChanged -= OnDetectionsChanged;
            _detectionLayer.ObjectDetectionStateChanged -= LayerObjectDetectionStateChanged;
            _detectionLayer.ObjectDetectionStatePercentChanged -= LayerObjectDetectionStatePercentChanged;
            _detectionLayer.FrameReceived -= DetectionLayerOnFrameReceived;
            _detectionLayer.InferenceErrorChanged -= LayerInferenceErrorChanged;

            await _cameraInterface.UnloadDetectionLayer(Id);
            _detectionLayer = null;

            // Clears any error shown for the previous layer; an empty string means no error.
            InferenceErrorChanged?.Invoke(this, string.Empty);
        }

        // Passing null unloads the model and returns the state to Idle.
        if (model == null)
        {
            UpdateState(ObjectDetectorState.Idle);
            return;
        }

        // The camera may return null, in which case no handlers or settings are applied and the
        // trigger keeps no layer.
        _detectionLayer = await _cameraInterface.AddDetectionLayer(Id, model);

        _loadDetectionModelCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (_detectionLayer != null)
        {
            _detectionLayer.ObjectDetectionStateChanged += LayerObjectDetectionStateChanged;
            _detectionLayer.ObjectDetectionStatePercentChanged += LayerObjectDetectionStatePercentChanged;
            _detectionLayer.CurrentDetectionsChanged += OnDetectionsChanged;
            _detectionLayer.FrameReceived += DetectionLayerOnFrameReceived;
            _detectionLayer.InferenceErrorChanged += LayerInferenceErrorChanged;

            // Settings are pushed before the layer starts loading so its first inference already
            // uses this trigger's confidence, interval, labels and zone.
            _detectionLayer.Confidence = MinimumConfidence;
            _detectionLayer.ObjectDetectionInterval = TimeSpan.FromMilliseconds(_detectionInterval);
            _detectionLayer.LabelFilter = _selectedObjects;
            _detectionLayer.SelectedZone = SelectedZone;

            _detectionLayer.LoadDetectionModel(_loadDetectionModelCts.Token);
        }
    }

    private void DetectionLayerOnFrameReceived(object sender, GstNewSampleArgs e) => OnFrameReceived(e.Sample);

    /// <summary>
    /// Safe to call repeatedly; the source is nulled after disposal so later calls do nothing.
    /// </summary>
    public void CancelDetectionModelLoad()
    {
        _loadDetectionModelCts?.Cancel();
        _loadDetectionModelCts?.Dispose();
        _loadDetectionModelCts = null;
    }

    private void LayerObjectDetectionStatePercentChanged(object sender, int e) => StateProgressChanged?.Invoke(this, e);

    private void LayerObjectDetectionStateChanged(object sender, ObjectDetectorState e) => UpdateState(e);

    private void LayerInferenceErrorChanged(object sender, string e) => InferenceErrorChanged?.Invoke(this, e);

    /// <summary>
    /// Rect is normalized, so coordinates are scaled by frame size and truncated: X 0.25 on a
    /// 1920-wide frame gives 480.
    /// </summary>
    private string DetectionToStr(Prediction prediction, Size frameSize)
    {
        int x = (int)(prediction.Rect.X * frameSize.Width);
        int y = (int)(prediction.Rect.Y * frameSize.Height);
        int width = (int)(prediction.Rect.Width * frameSize.Width);
        int height = (int)(prediction.Rect.Height * frameSize.Height);

        return $"{prediction.Label} #{prediction.TrackId} #{prediction.MotionRate:0.00} ({prediction.Confidence:0.00}) [{x},{y},{width},{height}]";
    }

    /// <summary>
    /// Bounds are inclusive: with a minimum width of 0.1, a box 0.1 wide passes and one 0.05 wide
    /// is rejected; width and height are checked separately.
    /// </summary>
    private bool MatchesSizeFilter(Prediction prediction)
    {
        if (_minimumSizeSpecified)
        {
            if (prediction.Rect.Width < _minimumSizeWidth || prediction.Rect.Height < _minimumSizeHeight)
                return false;
        }

        if (_maximumSizeSpecified)
        {
            if (prediction.Rect.Width > _maximumSizeWidth || prediction.Rect.Height > _maximumSizeHeight)
                return false;
        }

        return true;
    }

    /// <summary>
    /// With the moving-only option off every prediction passes; otherwise only predictions whose
    /// MotionState is Moving pass.
    /// </summary>
    private bool MatchesMovementFilter(Prediction prediction)
    {
        return !_movingObjectsOnly || prediction.MotionState == ObjectMotionState.Moving;
    }

    /* =========================
     * Runtime Processing
     * ========================= */
    protected override void Update(bool ignoreTiming = false)
    {
        // Read once so the whole pass works on one detection snapshot; a missing layer or result
        // counts as no predictions.
        var detections = _detectionLayer?.CurrentDetections;
        var now = DateTime.Now;

        // Prune first so a returned object's timer clears, then evaluate the current frame.
        _parkedObjects.Prune(now);
        var predictions = detections?.Predictions ?? Array.Empty<Prediction>();
        foreach (var candidate in predictions)
            _parkedObjects.Evaluate(candidate, _movementThreshold, now);

        // A prediction counts only if it is active and passes both the size and movement filters.
        var filtered = predictions
            .Where(prediction => prediction.IsActive
                && MatchesSizeFilter(prediction)
                && MatchesMovementFilter(prediction))
            .ToList();

        // Undoes InvertOutput so the comparison below is against whether objects are currently
        // considered present, not against the output value.
        bool expectedActive = InvertOutput ? !Result : Result;

        if (filtered.Count > 0 && detections != null)
        {
            _lastDetectionTime = now;
            var activeCandidates = filtered;
            // Labels are de-duplicated, so two detected cars give one "car" entry.
            _activeObjectLabels = activeCandidates.Select(p => p.Label).Distinct().ToArray();
            // Each region is the box centre plus velocity: X 0.2 with width 0.4 gives a centre X
            // of 0.5.
            _activeRegions = activeCandidates
                .Select(p => new DetectedRegion(p.Label, p.Rect.X + p.Rect.Width / 2f, p.Rect.Y + p.Rect.Height / 2f, p.Velocity.X, p.Velocity.Y))
                .ToList();

            // Only the inactive-to-active transition logs and updates the result; later frames
            // with detections just refresh the timestamp and active lists.
            if (!expectedActive)
            {
                var detectStr = filtered.Select(p => DetectionToStr(p, detections.FrameSize));
                _logger.Info("Activating object detected trigger, detections = {0}", string.Join(",", detectStr));
                UpdateResult(forceActive: true);
                if (_detectionLayer != null)
                {
                    // A zero interval while active keeps detections frequent, so the last-seen
                    // time stays current.
                    _detectionLayer.ObjectDetectionInterval = TimeSpan.Zero;
                }
            }
        }
        else if (expectedActive && filtered.Count == 0 && (ignoreTiming || (_lastDetectionTime.HasValue && now - _lastDetectionTime.Value > TimeSpan.FromMilliseconds(_minimumActivationTime))))
        {
            // Reached only when nothing matches and either ignoreTiming is set or the object has
            // been gone longer than MinimumActivationTime: with 2000 ms, 2500 ms since the last
            // detection deactivates, 1500 ms does not.
            var lastDetectionDelay = _lastDetectionTime.HasValue ? (TimeSpan?)(now - _lastDetectionTime.Value) : null;
            _logger.Info("Deactivating object detected trigger: {0}", lastDetectionDelay);
            UpdateResult(forceActive: false);
            if (_detectionLayer != null)
            {
                // Restores the configured inference interval that activation had set to zero.
                _detectionLayer.ObjectDetectionInterval = TimeSpan.FromMilliseconds(DetectionInterval);
            }
        }
    }

    /// <summary>
    /// Runs Update only while active, so the deactivation delay is checked even if the layer raises
    /// no new detection events.
    /// </summary>
    public override void OnTick100Ms()
    {
        bool actual = InvertOutput ? !Result : Result;
        if (actual)
        {
            Update();
        }
    }

    private void OnDetectionsChanged(object sender, DetectionResult e) => Update();

    /// <summary>
    /// Raises StateChanged only on a real change, so repeated states from the layer are not
    /// re-announced.
    /// </summary>
    private void UpdateState(ObjectDetectorState state)
    {
        if (State != state)
        {
            State = state;
            StateChanged?.Invoke(this, state);
        }
    }

    /* =========================
     * Configuration Properties
     * ========================= */
    [ChatToolField("minimum_confidence", "0.0-1.0")]
    public float MinimumConfidence
    {
        get => _minimumConfidence;
        set
        {
            // The value is stored even with no layer loaded and is pushed to the next layer when
            // LoadDetectionModel runs.
            _minimumConfidence = value;
            if (_detectionLayer != null)
            {
                _detectionLayer.Confidence = value;
            }
        }
    }

    [ChatToolField("objects", "Object labels to match, e.g. [\"person\",\"car\"]; empty array matches any object the model detects")]
    public string[] SelectedObjects
    {
        get => _selectedObjects;
        set
        {
            // The same array is handed to the layer as its label filter; per the field
            // description, an empty array matches any label.
            _selectedObjects = value;
            if (_detectionLayer != null)
            {
                _detectionLayer.LabelFilter = value;
            }
        }
    }

    public string SelectedZone
    {
        get => _selectedZone;
        set
        {
            _selectedZone = value;
            if (_detectionLayer != null)
            {
                _detectionLayer.SelectedZone = value;
            }
        }
    }

    [ChatToolField("minimum_activation_time_ms", "How long the trigger stays active after the object was last seen")]
    public int MinimumActivationTime
    {
        // Read only by Update's deactivation check, so a change applies from the next pass.
        get => _minimumActivationTime;
        set => _minimumActivationTime = value;
    }

    [ChatToolField("detection_interval_ms", "How often inference runs")]
    public int DetectionInterval
    {
        get => _detectionInterval;
        set
        {
            // Applied to a loaded layer immediately, replacing whatever interval the layer
            // currently has.
            _detectionInterval = value;
            if (_detectionLayer != null)
            {
                _detectionLayer.ObjectDetectionInterval = TimeSpan.FromMilliseconds(_detectionInterval);
            }
        }
    }

    [ChatToolField("minimum_size_specified", "")]
    public bool MinimumSizeSpecified
    {
        // This and the following size and motion setters only store values; Update reads them on
        // its next pass, and nothing is forwarded to the layer.
        get => _minimumSizeSpecified;
        set => _minimumSizeSpecified = value;
    }

    [ChatToolField("maximum_size_specified", "")]
    public bool MaximumSizeSpecified
    {
        get => _maximumSizeSpecified;
        set => _maximumSizeSpecified = value;
    }

    [ChatToolField("minimum_size_width", "Fraction of frame width, 0.0-1.0")]
    public float MinimumSizeWidth
    {
        get => _minimumSizeWidth;
        set => _minimumSizeWidth = value;
    }

    [ChatToolField("minimum_size_height", "Fraction of frame height, 0.0-1.0")]
    public float MinimumSizeHeight
    {
        get => _minimumSizeHeight;
        set => _minimumSizeHeight = value;
    }

    [ChatToolField("maximum_size_width", "")]
    public float MaximumSizeWidth
    {
        get => _maximumSizeWidth;
        set => _maximumSizeWidth = value;
    }

    [ChatToolField("maximum_size_height", "")]
    public float MaximumSizeHeight
    {
        get => _maximumSizeHeight;
        set => _maximumSizeHeight = value;
    }

    [ChatToolField("moving_objects_only", "Ignore stationary objects")]
    public bool MovingObjectsOnly
    {
        get => _movingObjectsOnly;
        set => _movingObjectsOnly = value;
    }

    [ChatToolField("movement_threshold", "Minimum motion rate (object-heights/second) to count as moving")]
    public float MovementThreshold
    {
        get => _movementThreshold;
        set => _movementThreshold = value;
    }

    /// <summary>
    /// Empty when no detection layer is loaded.
    /// </summary>
    public string EngineName => _detectionLayer?.EngineName ?? "";

    /// <summary>
    /// Mirrors the constructor, saving the current Zones as ZonesFromLastCamera for use when no
    /// camera is selected.
    /// </summary>
    public override ActionTriggerConfigBase GetConfig() => new ObjectDetectedTriggerConfig
    {
        ModelId = _modelId,
        MinimumConfidence = MinimumConfidence,
        Objects = SelectedObjects.ToConfigList(),
        SelectedZone = SelectedZone,
        Id = Id,
        MinimumActivationTime = _minimumActivationTime,
        DetectionInterval = _detectionInterval,
        InvertOutput = InvertOutput,

        MinimumSizeSpecified = _minimumSizeSpecified,
        MaximumSizeSpecified = _maximumSizeSpecified,
        MinimumSizeWidth = _minimumSizeWidth,
        MinimumSizeHeight = _minimumSizeHeight,
        MaximumSizeWidth = _maximumSizeWidth,
        MaximumSizeHeight = _maximumSizeHeight,
        MovingObjectsOnly = _movingObjectsOnly,
        MovementThreshold = _movementThreshold,

        ZonesFromLastCamera = Zones.ToConfigList()
    };

    /// <summary>
    /// Undoes the constructor's subscription and removes this trigger's layer from the camera by
    /// Id.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        _cameraInterface.ZonesUpdated -= OnZonesUpdated;
        await _cameraInterface.UnloadDetectionLayer(Id);
    }
}
