/*
 * View model behind one selected live camera tile. It creates the video control and turns the
 * camera model's statistics, state and detection events into bindable text, flags and overlay
 * refresh requests. It also manages the floating popups and editors that hang off the tile.
 * Statistics arrive off the UI thread and are copied into properties inside Dispatcher posts.
 * Frame arrivals feed a starvation timer which, with an FPS-based warm-up check, decides the
 * Buffering text from GetCurrentProgressText. Service and parent subscriptions are made in the
 * constructor and undone in OnDispose, while camera state, capability and statistics handlers go
 * through SubscribeToEvents and UnsubscribeFromEvents.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Actions;
using RalteRex.Common.Configuration;
using RalteRex.Common.Exceptions;
using RalteRex.Common.Helpers;
using RalteRex.Common.Models;
using RalteRex.Common.Models.Events;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.Statistics;
using RalteRex.Common.Services;
using RalteRex.Gstreamer;
using RalteRex.Gstreamer.Devices;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Gui.Actions.Model;
using RalteRex.Gui.Actions.Services;
using RalteRex.Gui.Actions.ViewModels;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.DetectionArea.ViewModels;
using RalteRex.Gui.LiveCamera.Capture;
using RalteRex.Gui.LiveCamera.Media;
using RalteRex.Gui.LiveCamera.Media.CompositionDrawing;
using RalteRex.Gui.LiveCamera.Recording;
using RalteRex.Gui.LiveCamera.Stats;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Onvif.ViewModels;
using RalteRex.Gui.Remote;
using RalteRex.Gui.Services;
using RalteRex.Gui.Training.Datasets;
using RalteRex.Gui.Training.ViewModels;
using RalteRex.Remote;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class CameraSelectedViewModel : CameraViewModelBase, IVideoControlSource
{
    /// <summary>
    /// Delegate carrying only the two per-instance arguments, the parent camera view and its
    /// display options; every other constructor parameter is left out of it.
    /// </summary>
    public delegate CameraSelectedViewModel Factory(LiveCameraViewModel parentViewModel, LiveCameraViewOptions options);

    private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Floor for the frame-starvation window, so fast streams are not reported as buffering after a
    /// gap of a few frame intervals.
    /// </summary>
    private static readonly TimeSpan MinFrameStarvation = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Upper bound on the warm-up phase: once playback has been Started this long, IsWarmingUp
    /// stops reporting Buffering even if the measured FPS never reached the valid range.
    /// </summary>
    private static readonly TimeSpan WarmupTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The camera this tile shows, taken from the parent in the constructor; almost every property
    /// and command reads through it.
    /// </summary>
    private LiveCameraModel _cameraModel;
    private readonly DetectionStyleService _detectionStyleService;
    private readonly LiveCameraViewModel _parentViewModel;
    private readonly VideoViewProviderFactory _videoViewProviderFactory;
    private readonly LiveCameraViewOptions _options;
    private readonly PolygonEditViewModel.Factory _polygonEditViewModelFactory;
    private readonly DetectionAreaEditViewModel.Factory _detectionAreaEditViewModelFactory;
    private readonly ConfigService _configService;
    private readonly IExternalPlayerLauncherService _externalPlayerLauncherService;
    private readonly ActionsRunnerService _actionsRunnerService;
    private readonly PipelineChatViewModel.Factory _pipelineChatViewModelFactory;
    private readonly CameraActionItemViewModel.Factory _actionItemViewModelFactory;
    /// <summary>
    /// Time of the most recent rendered frame, including preroll frames. It starts at DateTime's
    /// default, so the first frame always counts as ending a starvation gap.
    /// </summary>
    private DateTime _lastFrameTime;
    /// <summary>
    /// Number of nominal frame intervals that may pass without a frame before the stream counts as
    /// starved; see FrameStarvationTimeout.
    /// </summary>
    private const int StarvationFrameIntervals = 5;
    /// <summary>
    /// When the warm-up clock started; null until IsWarmingUp first runs while capture is Started,
    /// and reset whenever the state leaves Started.
    /// </summary>
    private DateTime? _startedAt;
    /// <summary>
    /// Latched true once warm-up ends, either by a measured FPS in range or by WarmupTimeout, so
    /// later checks skip the measurement. Reset together with _startedAt.
    /// </summary>
    private bool _isFpsStable;
    /// <summary>
    /// Position used for the box-style popup before its view model exists or when it is null.
    /// </summary>
    private const double DefaultBoxStylePopupX = 40;
    private const double DefaultBoxStylePopupY = 70;
    private readonly VideoFitService _videoFitService;
    private readonly RemoteAccessController _remoteAccess;
    /// <summary>
    /// Shown as SignalLostDetail when the camera model gives no reason, or only whitespace, for the
    /// lost signal.
    /// </summary>
    private const string SignalLostDetailFallback = "Camera connection lost";
    /// <summary>
    /// The action item of this camera currently subscribed to for activation changes; swapped by
    /// RefreshCameraActions when the service returns a different instance.
    /// </summary>
    private CameraActionItemModel? _actionItem;
    /// <summary>
    /// Position used for the actions popup while no popup view model exists.
    /// </summary>
    private const double DefaultActionsPopupX = 16;
    private const double DefaultActionsPopupY = 50;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Stop notification handed over by the current size-editing request; CloseSizeEditor invokes
    /// it once and clears it.
    /// </summary>
    private Action? _currentEditingStoppedCallback;
    [ObservableProperty]
    private string remoteViewersText = "";
    [ObservableProperty]
    private string inAppDelayText = string.Empty;
    [ObservableProperty]
    private bool isInAppDelayHigh;
    [ObservableProperty]
    private bool isInAppDelayCritical;
    [ObservableProperty]
    private DetectionBoxStyleViewModel? boxStylePopup;
    [ObservableProperty]
    private bool isBoxStylePopupVisible;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnvifPopupVisible), nameof(OnvifPopupX), nameof(OnvifPopupY))]
    private OnvifSettingsViewModel? onvifPopup;

    /// <summary>The resolved detection-box style for this camera.</summary>
    public DetectionBoxStyle DetectionBoxStyle => _detectionStyleService.Resolve(_cameraModel.CameraId);

    /// <summary>
    /// Forwarded from the popup view model so the view can bind one stable path; the default
    /// applies while no popup has been created.
    /// </summary>
    public double BoxStylePopupX => BoxStylePopup?.PopupX ?? DefaultBoxStylePopupX;
    public double BoxStylePopupY => BoxStylePopup?.PopupY ?? DefaultBoxStylePopupY;

    /// <summary>
    /// Replacing the popup instance changes where the X and Y values come from, so both derived
    /// properties are re-announced.
    /// </summary>
    partial void OnBoxStylePopupChanged(DetectionBoxStyleViewModel? value)
    {
        OnPropertyChanged(nameof(BoxStylePopupX));
        OnPropertyChanged(nameof(BoxStylePopupY));
    }

    /// <summary>
    /// Relays position changes of the popup to this view model's own BoxStylePopupX and
    /// BoxStylePopupY so bindings on them update while the popup is dragged.
    /// </summary>
    private void OnBoxStylePopupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DetectionBoxStyleViewModel.PopupX))
        {
            OnPropertyChanged(nameof(BoxStylePopupX));
        }
        else if (e.PropertyName == nameof(DetectionBoxStyleViewModel.PopupY))
        {
            OnPropertyChanged(nameof(BoxStylePopupY));
        }
        else if (string.IsNullOrEmpty(e.PropertyName))
        {
            // An empty property name means every property may have changed.
            OnPropertyChanged(nameof(BoxStylePopupX));
            OnPropertyChanged(nameof(BoxStylePopupY));
        }
    }

    /// <summary>
    /// The popup is created lazily on first open and then kept. Closing only hides it, so its
    /// position and state survive between toggles. Its close request also just hides it.
    /// </summary>
    [RelayCommand]
    public void ToggleBoxStylePopup()
    {
        if (IsBoxStylePopupVisible)
        {
            IsBoxStylePopupVisible = false;
            return;
        }

        // The PropertyChanged subscription made here stays for the life of this view model and is
        // removed in OnDispose.
        if (BoxStylePopup is null)
        {
            var popup = new DetectionBoxStyleViewModel(_detectionStyleService, _cameraModel.CameraId);
            popup.CloseRequested += (_, _) =>
            {
                IsBoxStylePopupVisible = false;
            };
            popup.PropertyChanged += OnBoxStylePopupPropertyChanged;
            BoxStylePopup = popup;
        }
        IsBoxStylePopupVisible = true;
    }

    /// <summary>Whether the floating ONVIF editor is open for this camera.</summary>
    public bool IsOnvifPopupVisible => OnvifPopup is not null;

    /// <summary>
    /// Depends only on the stream URI, which the constructor's camera model fixes for this
    /// instance.
    /// </summary>
    public bool IsOnvifAvailable => OnvifSettingsViewModel.IsAvailableFor(_cameraModel.StreamUri);

    /// <summary>
    /// Zero is used while no ONVIF editor is open; IsOnvifPopupVisible is false then, so the value
    /// is not shown.
    /// </summary>
    public double OnvifPopupX => OnvifPopup?.PopupX ?? 0;
    public double OnvifPopupY => OnvifPopup?.PopupY ?? 0;

    private void OnOnvifPopupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnvifSettingsViewModel.PopupX))
        {
            OnPropertyChanged(nameof(OnvifPopupX));
        }
        else if (e.PropertyName == nameof(OnvifSettingsViewModel.PopupY))
        {
            OnPropertyChanged(nameof(OnvifPopupY));
        }
    }

    /// <summary>
    /// Unlike the box-style popup, the ONVIF editor is rebuilt on every open and disposed on close,
    /// and its visibility is derived from whether the instance exists.
    /// </summary>
    [RelayCommand]
    public void ToggleOnvifPopup()
    {
        if (OnvifPopup is not null)
        {
            CloseOnvifPopup();
            return;
        }

        var settings = new OnvifSettingsViewModel(_cameraModel);
        settings.CloseRequested += (_, _) =>
        {
            CloseOnvifPopup();
        };
        settings.PropertyChanged += OnOnvifPopupPropertyChanged;
        OnvifPopup = settings;
    }

    /// <summary>Tear down (and dispose) the open ONVIF editor, if any.</summary>
    private void CloseOnvifPopup()
    {
        // The property is cleared before unhooking and disposing, so bindings drop the editor
        // before it is disposed, and a second call finds null and returns.
        var popup = OnvifPopup;
        if (popup is null)
        {
            return;
        }

        OnvifPopup = null;
        popup.PropertyChanged -= OnOnvifPopupPropertyChanged;
        popup.Dispose();
    }

    /// <summary>
    /// A style change only needs the overlay redrawn; the DetectionBoxStyle getter resolves the
    /// current style on each read.
    /// </summary>
    private void OnDetectionStyleChanged(object? sender, EventArgs e)
    {
        RefreshOverlay();
    }

    [ObservableProperty]
    private VideoFitMode videoFitMode;

    /// <summary>
    /// Null when no per-camera override is saved; read from the service on every access.
    /// </summary>
    public VideoFitMode? VideoFitOverride => _videoFitService.GetOverride(_cameraModel.CameraId);
    [ObservableProperty]
    private double videoAspectRatio;

    /// <summary>
    /// Read from the parent on each access; OnParentPropertyChanged re-raises the notification so
    /// bindings follow the parent's value.
    /// </summary>
    public double ReferenceTileAspectRatio => _parentViewModel.ReferenceTileAspectRatio;

    private void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LiveCameraViewModel.ReferenceTileAspectRatio))
        {
            OnPropertyChanged(nameof(ReferenceTileAspectRatio));
        }
    }

    /// <summary>
    /// Only persists the choice. VideoFitMode itself is updated when the service raises Changed and
    /// OnVideoFitChanged resolves the mode again.
    /// </summary>
    public void SetVideoFitOverride(VideoFitMode? mode) => _videoFitService.SaveOverride(_cameraModel.CameraId, mode);

    /// <summary>
    /// The service may raise Changed from any thread, so the resolved mode is applied on the UI
    /// thread. It is resolved again, not taken from the event, so overrides and defaults combine in
    /// one place.
    /// </summary>
    private void OnVideoFitChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() => VideoFitMode = _videoFitService.Resolve(_cameraModel.CameraId));
    }
    [ObservableProperty]
    private bool isWatchedRemotely;
    [ObservableProperty]
    private bool isWatchedRemotelyLive;

    /// <summary>
    /// Viewer changes are posted to the UI thread because the refreshed properties are bound by the
    /// view.
    /// </summary>
    private void OnRemoteViewersChanged()
    {
        Dispatcher.UIThread.Post(RefreshRemoteViewers);
    }

    /// <summary>
    /// One line per device: a device with at least one live viewer reads "Watched live on" its
    /// name, otherwise "On the camera grid of" its name. For example, two viewers on one device,
    /// one of them live, give a single "Watched live on" line.
    /// </summary>
    private void RefreshRemoteViewers()
    {
        var viewers = _remoteAccess.ViewersOf(_cameraModel.CameraId);
        IsWatchedRemotely = viewers.Count > 0;
        IsWatchedRemotelyLive = viewers.Any(v => v.Live);
        RemoteViewersText = string.Join("\n", viewers
            .GroupBy(v => v.DeviceName)
            .Select(g => g.Any(v => v.Live)
                ? $"Watched live on {g.Key}"
                : $"On the camera grid of {g.Key}"));
    }

    /// <summary>
    /// No delay value clears the text and both flags. Otherwise the thresholds are exclusive: 1200
    /// ms sets only Critical, 700 ms sets only High, and 300 ms sets neither.
    /// </summary>
    private void UpdateInAppDelay()
    {
        if (_cameraModel.LiveCapture.InAppDelay is not { } delay)
        {
            InAppDelayText = string.Empty;
            IsInAppDelayHigh = IsInAppDelayCritical = false;
            return;
        }

        InAppDelayText = $"Delay {delay.TotalMs:0} ms";
        IsInAppDelayCritical = delay.TotalMs >= 1000;
        IsInAppDelayHigh = !IsInAppDelayCritical && delay.TotalMs >= 500;
    }

    /// <summary>
    /// The stream's reported resolution wins, so a 1920 by 1080 stream gives about 1.778. Without
    /// it, an existing positive ratio is kept. Only when there is none does the last-frame
    /// snapshot's pixel size supply one, and a snapshot with zero height is ignored to avoid
    /// dividing by zero.
    /// </summary>
    private void UpdateVideoAspectRatio()
    {
        var responseInfo = _cameraModel.LiveCapture.StreamInfo;
        if (responseInfo is { Resolution: { Width: > 0, Height: > 0 } s })
        {
            VideoAspectRatio = (double)s.Width / s.Height;
            return;
        }

        if (VideoAspectRatio <= 0)
        {
            if (LastFrameSnapshot is { } snapshot && snapshot.PixelSize.Height > 0)
            {
                VideoAspectRatio = (double)snapshot.PixelSize.Width / snapshot.PixelSize.Height;
            }
        }
    }

    [ObservableProperty]
    private CameraStatisticsViewModel? statistics;

    [ObservableProperty]
    private CameraLogViewModel? logViewModel;

    /// <summary>
    /// Wires long-lived service, parent and camera-model subscriptions that OnDispose removes
    /// again. It then creates the video control and seeds the fit mode, audio flag, action badge,
    /// remote viewer text and aspect ratio, so the tile is correct before the first event arrives.
    /// </summary>
    public CameraSelectedViewModel(LiveCameraViewModel parentViewModel,
        VideoViewProviderFactory videoViewProviderFactory,
        LiveCameraViewOptions options,
        PolygonEditViewModel.Factory polygonEditViewModelFactory,
        DetectionAreaEditViewModel.Factory detectionAreaEditViewModelFactory,
        ConfigService configService,
        IExternalPlayerLauncherService externalPlayerLauncherService,
        ActionsRunnerService actionsRunnerService,
        PipelineChatViewModel.Factory pipelineChatViewModelFactory,
        CameraActionItemViewModel.Factory actionItemViewModelFactory,
        DetectionStyleService detectionStyleService,
        VideoFitService videoFitService,
        IDialogService dialogService,
        DatasetRepository datasetRepository,
        DatasetIntakeService datasetIntake,
        RemoteAccessController remoteAccess)
    {
        _remoteAccess = remoteAccess;
        _remoteAccess.ViewersChanged += OnRemoteViewersChanged;
        // The lambda reads _cameraModel when the menu command runs, not when it is built; the
        // field is only assigned further down, but the command cannot run before construction
        // ends.
        AddToDataset = new AddToDatasetMenuViewModel(
            datasetRepository,
            datasetIntake,
            dataset => datasetIntake.AddCameraFrameAsync(dataset, _cameraModel),
            "Add this frame to a training dataset",
            "fa-graduation-cap",
            "Add frame to dataset");
        _videoFitService = videoFitService;
        _videoFitService.Changed += OnVideoFitChanged;
        _dialogService = dialogService;
        _detectionStyleService = detectionStyleService;
        _detectionStyleService.Changed += OnDetectionStyleChanged;
        _cameraModel = parentViewModel.CameraModel;
        _parentViewModel = parentViewModel;
        _videoViewProviderFactory = videoViewProviderFactory;
        _options = options;
        _polygonEditViewModelFactory = polygonEditViewModelFactory;
        _detectionAreaEditViewModelFactory = detectionAreaEditViewModelFactory;
        _configService = configService;
        _externalPlayerLauncherService = externalPlayerLauncherService;
        _actionsRunnerService = actionsRunnerService;
        _pipelineChatViewModelFactory = pipelineChatViewModelFactory;
        _actionItemViewModelFactory = actionItemViewModelFactory;
        // This assignment goes through the OnPropertyChanged override, so when it changes Volume
        // the value is written straight back to the camera model.
        Volume = _cameraModel.Volume;

        // The provider receives this instance as the control's data source, so the control can
        // query overlays, detections and the drawing flag from it.
        var control = _videoViewProviderFactory.Provider.CreateVideoView(_cameraModel, this);

        control.FrameRendered += OnFrameRendered;

        _cameraModel.DetectionLayerAdded += OnDetectionLayerAdded;
        _cameraModel.DetectionLayerRemoved += OnDetectionLayerRemoved;
        // Layers already present are subscribed here; layers added later are subscribed by
        // OnDetectionLayerAdded, and OnDispose walks the current list to unsubscribe.
        foreach (var layer in _cameraModel.DetectionLayers)
        {
            layer.CurrentDetectionsChanged += OnDetectionsChanged;
        }

        VideoControl = (Control)control;

        IsAudioAvailable = _cameraModel.Capabilities.IsAudioAvailable;
        VideoFitMode = _videoFitService.Resolve(_cameraModel.CameraId);

        RefreshCameraActions();
        RefreshRemoteViewers();

        _parentViewModel.PropertyChanged += OnParentPropertyChanged;
        UpdateVideoAspectRatio();
    }



    /// <summary>
    /// Builds the first full view state (log panel, signal-lost details, snapshot and progress
    /// text) once the base initialization runs.
    /// </summary>
    protected override void OnInitialize()
    {
        UpdateView("OnInitialize");
    }

    public bool ShowRecordButton => _options.ShowRecordButton;
    public bool ShowFullscreenButton => _options.ShowFullscreenButton;
    public bool IsCameraNameVisible => _options.ShowCameraName;

    public LiveCameraModel CameraModel => _cameraModel;

    public string CameraName => _cameraModel.CameraName;
    public string StreamUri => _cameraModel.StreamUri;

    public IReadOnlyList<CameraZone> Zones => _cameraModel.Zones;

    public IReadOnlyList<CameraRect> DetectionAreas => _cameraModel.DetectionAreas;

    public IReadOnlyList<MotionGridData> MotionGrids => _cameraModel.MotionGrids;

    public Control VideoControl { get; }

    public event EventHandler? OverlayChanged;

    /// <summary>
    /// Lets the video control skip drawing while the application window monitor reports the window
    /// as hidden.
    /// </summary>
    public bool IsDrawingSupressed => ApplicationRoot.WindowVisibilityMonitor.IsHidden;

    public IReadOnlyList<IDetectionLayer> DetectionLayers => _cameraModel.DetectionLayers;

    /// <summary>
    /// The selected detection on this camera, or null when nothing is selected.
    /// </summary>
    public DetectionSelection? SelectedDetection { get; private set; }

    /// <summary>
    /// Selects a detection so the overlay can highlight it. Pass null to clear the selection.
    /// </summary>
    public void SelectDetection(DetectionSelection? selection)
    {
        // Selecting the same detection again is a no-op, so repeated clicks do not raise extra
        // overlay events.
        if (Equals(SelectedDetection, selection))
        {
            return;
        }

        SelectedDetection = selection;
        RefreshOverlay();
    }

    /// <summary>
    /// Only the Started state counts; Connecting, Stopping and None all read as disconnected.
    /// </summary>
    public bool IsConnected => _cameraModel.State == CaptureStatus.Started;

    /// <summary>
    /// Pushes timing samples from the video control into this camera's statistics provider, always
    /// in milliseconds.
    /// </summary>
    public void ReportStat(string statKey, TimeSpan timeSpan)
    {
        _cameraModel.StatisticsProvider.PushStat(statKey, timeSpan.TotalMilliseconds, "ms");
    }

    public bool AreZonesEdited => PolygonEditViewModel is not null;
    public bool AreDetectionAreasEdited => DetectionAreaEditViewModel is not null;

    [ObservableProperty]
    private PolygonEditViewModel? polygonEditViewModel;

    [ObservableProperty]
    private DetectionAreaEditViewModel? detectionAreaEditViewModel;

    [ObservableProperty]
    private SizeEditRectangleViewModel? sizeEditViewModel;

    [ObservableProperty]
    private string fps = string.Empty;
    [ObservableProperty]
    private string resolution = string.Empty;
    [ObservableProperty]
    private string videoTime = string.Empty;
    [ObservableProperty]
    private int volume;
    [ObservableProperty]
    private bool isAudioAvailable;
    [ObservableProperty]
    private bool isRecording;
    [ObservableProperty]
    private bool isSignalLost;
    [ObservableProperty]
    private string videoIssue = string.Empty;

    /// <summary>
    /// A video issue is hidden while the signal is lost, because the signal-lost view already
    /// explains the problem; both change handlers below re-raise this property.
    /// </summary>
    public bool HasVideoIssue => !string.IsNullOrEmpty(VideoIssue) && !IsSignalLost;

    /// <summary>
    /// Opening or closing the zone editor changes what the overlay draws.
    /// </summary>
    partial void OnPolygonEditViewModelChanged(PolygonEditViewModel? value)
    {
        RefreshOverlay();
    }

    partial void OnIsSignalLostChanged(bool value)
    {
        OnPropertyChanged(nameof(HasVideoIssue));
    }

    partial void OnVideoIssueChanged(string value)
    {
        OnPropertyChanged(nameof(HasVideoIssue));
    }

    [ObservableProperty]
    private string signalLostDetail = "Camera connection lost";
    [ObservableProperty]
    private global::Avalonia.Media.Imaging.Bitmap? lastFrameSnapshot;
    /// <summary>
    /// Actions of the current action item that are activated right now. A HashSet keeps a duplicate
    /// activation from being counted twice, and an unknown removal does nothing.
    /// </summary>
    private readonly HashSet<object> _activeActions = new();
    [ObservableProperty]
    private string cameraActionsSummary = string.Empty;

    /// <summary>
    /// Starvation is measured against the previous frame before _lastFrameTime moves on. Every
    /// frame refreshes the overlay. A non-preroll frame that ends a gap longer than
    /// FrameStarvationTimeout also refreshes the parent's progress view, so a Buffering text can
    /// clear.
    /// </summary>
    private void OnFrameRendered(object? sender, IVideoFrame frame)
    {
        var now = DateTime.Now;
        var wasStarved = now - _lastFrameTime > FrameStarvationTimeout;
        _lastFrameTime = now;

        RefreshOverlay();

        if (frame.IsPreroll)
        {
            return;
        }

        if (wasStarved)
        {
            _parentViewModel.UpdateProgressView(null);
        }
    }

    /// <summary>
    /// Five nominal frame intervals, but never below MinFrameStarvation. A 1 fps stream gets a 5 s
    /// window, while a 25 fps stream is raised to the 1 s floor. A missing or non-positive nominal
    /// FPS also uses the floor.
    /// </summary>
    private TimeSpan FrameStarvationTimeout
    {
        get
        {
            var nominalFps = this._cameraModel.LiveCapture.StreamInfo?.NominalFps;
            if (nominalFps is not > 0)
            {
                return MinFrameStarvation;
            }
            var windowBound = TimeSpan.FromSeconds(StarvationFrameIntervals / nominalFps.Value);
            return windowBound > MinFrameStarvation ? windowBound : MinFrameStarvation;
        }
    }

    /// <summary>
    /// Any layer's new detections trigger a redraw; the overlay reads the current detections
    /// itself.
    /// </summary>
    private void OnDetectionsChanged(object? sender, DetectionResult e)
    {
        RefreshOverlay();
    }

    private void OnDetectionLayerAdded(object? sender, IDetectionLayer layer)
    {
        layer.CurrentDetectionsChanged += OnDetectionsChanged;
    }

    private void OnDetectionLayerRemoved(object? sender, IDetectionLayer layer)
    {
        layer.CurrentDetectionsChanged -= OnDetectionsChanged;
    }

    /// <summary>
    /// Single point through which every overlay change reaches the video control; handlers run on
    /// the thread that called this.
    /// </summary>
    private void RefreshOverlay()
    {
        OverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The stat values and the player position are read on the calling thread and captured as
    /// strings, and only the assignments run on the UI thread. A resolution of "-" is shown as
    /// empty, and fps is formatted to one decimal, so 24.97 becomes "25.0".
    /// </summary>
    private void OnStatisticsChanged(object? sender, StatsCollection stats)
    {
        var resolution = stats.Get("resolution")?.ToString() ?? string.Empty;
        var fps = (stats.Get("fps") as DoubleStat)?.Value?.ToString("0.0") ?? string.Empty;
        var videoIssue = stats.Get("video_issue")?.ToString() ?? string.Empty;
        // Read the player position off the UI thread and reuse it inside the post.
        var videoTime = QueryVideoTime();

        Dispatcher.UIThread.Post(() =>
        {
            this.Resolution = resolution == "-" ? string.Empty : resolution;
            this.Fps = fps;
            this.VideoIssue = videoIssue;
            this.VideoTime = videoTime;
            UpdateInAppDelay();
            UpdateVideoAspectRatio();
            RefreshCameraActions();

            // Each statistics tick also re-evaluates the progress text, which lets Buffering and
            // warm-up states end without a new state change.
            _parentViewModel.UpdateProgressView(null);
        });
    }

    /// <summary>Current play position / total duration, read live from the player.</summary>
    private string QueryVideoTime()
    {
        // Position and duration form "position / duration" when both are known. Position alone is
        // shown without a duration, as for a live stream without one, and no position gives an
        // empty string.
        var position = _cameraModel.QueryPosition();
        var duration = _cameraModel.QueryDuration();
        if (position.HasValue && duration.HasValue)
        {
            return $"{FormatTime(position.Value)} / {FormatTime(duration.Value)}";
        }

        return position.HasValue ? FormatTime(position.Value) : string.Empty;
    }

    /// <summary>
    /// Hours appear only from one hour on: 75 seconds gives "01:15", 3725 seconds gives "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan time) =>
        time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");

    /// <summary>
    /// Hooks Volume changes, including those from ToggleMute and the constructor, to push the value
    /// to the camera model and re-announce IsMuted before listeners hear about Volume itself.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Volume))
        {
            OnVolumeChanged();
            OnPropertyChanged(nameof(IsMuted));
        }

        base.OnPropertyChanged(e);
    }

    /// <summary>
    /// Opens the zone editor if needed and then starts drawing, so a second call on an open editor
    /// restarts drawing without recreating it.
    /// </summary>
    public override void OnDrawPolygon()
    {
        if (PolygonEditViewModel is null)
        {
            OpenPolygonEdit();
        }

        PolygonEditViewModel?.StartEdit();
    }

    private void PolygonEditCloseRequested(object? sender, EventArgs e)
    {
        ClosePolygonEdit();
    }

    /// <summary>
    /// Zone editing and detection-area editing are mutually exclusive, so the area editor is closed
    /// first. The new editor is initialized before its close request is hooked, and the bottom
    /// panel is hidden while it is open.
    /// </summary>
    private void OpenPolygonEdit()
    {
        CloseDetectionAreaEdit();
        PolygonEditViewModel = _polygonEditViewModelFactory.Invoke(_cameraModel);
        PolygonEditViewModel.Initialize();
        PolygonEditViewModel.CloseRequested += PolygonEditCloseRequested;

        UpdateBottomPanelVisible();
    }

    /// <summary>
    /// The editor is disposed here, unlike the detection-area editor, and the bottom panel
    /// visibility is recomputed even when no editor was open.
    /// </summary>
    private void ClosePolygonEdit()
    {
        if (this.PolygonEditViewModel is not null)
        {
            PolygonEditViewModel.CloseRequested -= PolygonEditCloseRequested;
            PolygonEditViewModel.Dispose();
            PolygonEditViewModel = null;
        }

        UpdateBottomPanelVisible();
    }

    /// <summary>
    /// Acts as a toggle: a second call closes the open area editor. Zone editing is always closed
    /// first, even when the call ends up closing the area editor.
    /// </summary>
    public override void OnEditDetectionAreas()
    {
        ClosePolygonEdit();
        if (DetectionAreaEditViewModel is null)
        {
            var model = _detectionAreaEditViewModelFactory.Invoke(_cameraModel);
            model.CloseRequested += DetectionAreaEditCloseRequested;
            DetectionAreaEditViewModel = model;
        }
        else
        {
            CloseDetectionAreaEdit();
        }
    }

    private void DetectionAreaEditCloseRequested(object? sender, EventArgs e)
    {
        CloseDetectionAreaEdit();
    }

    /// <summary>
    /// Only unhooks and drops the reference; the area editor is not disposed here.
    /// </summary>
    private void CloseDetectionAreaEdit()
    {
        if (DetectionAreaEditViewModel is not null)
        {
            DetectionAreaEditViewModel.CloseRequested -= DetectionAreaEditCloseRequested;
            DetectionAreaEditViewModel = null;
        }
    }


    public override string GetPlaybackGraph() => _cameraModel.GetPipelineDotData();

    /// <summary>
    /// Keeps the bottom panel hidden during zone editing even while the mouse-over trigger is
    /// active.
    /// </summary>
    protected override void UpdateBottomPanelVisible()
    {
        IsBottomPanelVisible = IsBottomPanelVisibleMouseOverTrigger && PolygonEditViewModel is null;
    }

    private void OnCapabilitiesChanged(object? sender, PlaybackCapabilities e)
    {
        IsAudioAvailable = e.IsAudioAvailable;
    }

    /// <summary>
    /// The flag is set before recording starts so the button reflects the new state at once. When
    /// stopping, it is cleared only after StopRecording completes, so a second click during the
    /// stop sees IsRecording still true.
    /// </summary>
    [RelayCommand]
    public async Task Record()
    {
        if (_cameraModel == null)
        {
            return;
        }

        if (this.IsRecording == false)
        {
            IsRecording = true;
            _cameraModel.StartRecording();
        }
        else
        {
            await _cameraModel.StopRecording();
            IsRecording = false;
        }
    }

    /// <summary>
    /// The live camera's "Add to dataset" action: the dataset selector plus the one-frame
    /// add-to-dataset command, wired to this camera's current frame.
    /// </summary>
    public AddToDatasetMenuViewModel AddToDataset { get; }
    [RelayCommand]
    public async Task TakePhoto()
    {
        if (_cameraModel == null)
        {
            return;
        }
        // The file name is the sanitized camera name plus a local timestamp down to seconds, so
        // two photos taken within the same second share a path.
        var fileName = $"{EnvHelper.SanitizeFileName(CameraName)}-{DateTime.Now:yyyyMMdd HH_mm_ss}.png";
        var filePath = Path.Combine(EnvHelper.GetPhotosPath(), fileName);
        await PhotoCapture.TakePhotoAsync(_cameraModel, filePath);
    }

    internal void CloseStatistics()
    {
        Statistics?.Dispose();
        Statistics = null;
    }

    /// <summary>
    /// Toggles the statistics panel; a new panel is built and initialized on every open and
    /// disposed on close.
    /// </summary>
    [RelayCommand]
    public void ShowHideStatistics()
    {
        if (Statistics is not null)
        {
            CloseStatistics();
        }
        else
        {
            this.Statistics = new CameraStatisticsViewModel(this);
            Statistics.Initialize();
        }
    }

    [ObservableProperty]
    private PipelineChatViewModel? pipelineChat;

    [ObservableProperty]
    private bool isChatVisible;

    /// <summary>
    /// The chat is created on first open and then only hidden. Closing it from inside the chat also
    /// just hides it, so the conversation stays until this view model is disposed.
    /// </summary>
    [RelayCommand]
    public void ToggleChat()
    {
        if (IsChatVisible)
        {
            IsChatVisible = false;
            return;
        }

        if (PipelineChat is null)
        {
            PipelineChat = _pipelineChatViewModelFactory.Invoke(_cameraModel);
            PipelineChat.CloseRequested += (_, _) => IsChatVisible = false;
            PipelineChat.Initialize();
        }
        IsChatVisible = true;
    }

    [ObservableProperty]
    private CameraActionItemViewModel? cameraActionsPopup;

    [ObservableProperty]
    private bool hasCameraActions;

    [ObservableProperty]
    private bool areCameraActionsEnabled;

    [ObservableProperty]
    private bool isCameraActionActive;

    /// <summary>
    /// Re-read the camera's action item from the shared
    /// <see cref="ActionsRunnerService"/>: badge state, summary and the
    /// is-running subscription. Cheap - runs on every statistics update.
    /// </summary>
    private void RefreshCameraActions()
    {
        // The first action item whose CameraId matches is used; null means no actions are
        // configured for this camera yet.
        var action = _actionsRunnerService.ActionItems
            .FirstOrDefault(a => a.CameraId == _cameraModel.CameraId);

        // Re-subscribe only when the action item instance changes.
        if (!ReferenceEquals(action, _actionItem))
        {
            // Activation records belong to the old item, so the set and the active badge are reset
            // whenever the instance changes, including a change to or from null.
            if (_actionItem is not null)
            {
                _actionItem.ActionIsActivatedChanged -= OnCameraActionActivatedChanged;
            }
            _actionItem = action;
            _activeActions.Clear();
            IsCameraActionActive = false;
            if (_actionItem is not null)
            {
                _actionItem.ActionIsActivatedChanged += OnCameraActionActivatedChanged;
            }
        }

        // The badge needs both a trigger and an action. One trigger with three disabled actions
        // gives "1 trigger -> 3 actions (disabled)"; an item missing either list gives the hint
        // text instead.
        var triggerCount = _actionItem?.Triggers.Count ?? 0;
        var actionCount = _actionItem?.Actions.Count ?? 0;
        HasCameraActions = triggerCount > 0 && actionCount > 0;
        AreCameraActionsEnabled = _actionItem?.IsEnabled ?? false;
        CameraActionsSummary = HasCameraActions
            ? $"{triggerCount} trigger{(triggerCount == 1 ? "" : "s")} -> {actionCount} action{(actionCount == 1 ? "" : "s")}" +
              (AreCameraActionsEnabled ? "" : " (disabled)")
            : "No actions yet - click to add one";
    }

    /// <summary>
    /// Activation events are posted to the UI thread before touching the set, so the set is only
    /// changed on that thread. The badge stays on while any action of the item is active.
    /// </summary>
    private void OnCameraActionActivatedChanged(object? sender, ActionActivationArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (e.IsActivated)
            {
                _activeActions.Add(e.Action);
            }
            else
            {
                _activeActions.Remove(e.Action);
            }
            IsCameraActionActive = _activeActions.Count > 0;
        }
        );
    }

    /// <summary>Whether the floating Actions popup is open for this camera.</summary>
    [ObservableProperty]
    private bool isActionsPopupVisible;

    /// <summary>
    /// Forwarded from the actions popup so the view binds one path; the defaults apply until the
    /// popup is first created.
    /// </summary>
    public double ActionsPopupX => CameraActionsPopup?.PopupX ?? DefaultActionsPopupX;
    public double ActionsPopupY => CameraActionsPopup?.PopupY ?? DefaultActionsPopupY;

    partial void OnCameraActionsPopupChanged(CameraActionItemViewModel? value)
    {
        OnPropertyChanged(nameof(ActionsPopupX));
        OnPropertyChanged(nameof(ActionsPopupY));
    }

    private void OnActionsPopupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CameraActionItemViewModel.PopupX))
        {
            OnPropertyChanged(nameof(ActionsPopupX));
        }
        else if (e.PropertyName == nameof(CameraActionItemViewModel.PopupY))
        {
            OnPropertyChanged(nameof(ActionsPopupY));
        }
    }

    /// <summary>
    /// The popup model is fetched, or created by the service, only on first open, so the first
    /// toggle awaits. After that the same popup is reused and closing only hides it; its
    /// subscriptions are removed and it is disposed in OnDispose.
    /// </summary>
    [RelayCommand]
    public async Task ToggleActionsPopup()
    {
        if (IsActionsPopupVisible)
        {
            IsActionsPopupVisible = false;
            return;
        }

        if (CameraActionsPopup is null)
        {
            var model = await _actionsRunnerService.GetOrCreateForCamera(_cameraModel.CameraId);
            CameraActionsPopup = _actionItemViewModelFactory.Invoke(model);
            CameraActionsPopup.CloseRequested += (_, _) => IsActionsPopupVisible = false;
            CameraActionsPopup.SizeEditRequested += OnActionsPopupSizeEditRequested;
            CameraActionsPopup.PropertyChanged += OnActionsPopupPropertyChanged;
            CameraActionsPopup.Initialize();
        }
        IsActionsPopupVisible = true;
    }

    /// <summary>Retire the open size editor rectangle and release its stop-notification hook.</summary>
    private void CloseSizeEditor()
    {
        // The field is cleared before the callback runs, so a nested call from inside the callback
        // finds nothing to invoke and the stop notification fires once.
        var stop = _currentEditingStoppedCallback;
        _currentEditingStoppedCallback = null;
        stop?.Invoke();
        SizeEditViewModel = null;
    }

    /// <summary>
    /// Any request, editing or not, first retires the previous rectangle and fires its stop
    /// notification. A non-editing request ends there.
    /// </summary>
    private void OnActionsPopupSizeEditRequested(object? sender, SizeEditRequestEventArgs args)
    {
        // A new editing session retires any prior rectangle silently.
        CloseSizeEditor();

        if (args.IsEditing)
        {
            // A non-positive size from the request falls back to 0.2. The rectangle is centered on
            // the point 0.5, 0.5, so a 0.2 by 0.2 default spans 0.4 to 0.6 on each axis.
            var defaultWidth = args.Width > 0 ? args.Width : 0.2f;
            var defaultHeight = args.Height > 0 ? args.Height : 0.2f;
            var limit = new CameraRect
            {
                X = 0.5 - defaultWidth / 2f,
                Y = 0.5 - defaultHeight / 2f,
                Width = defaultWidth,
                Height = defaultHeight
            };

            // Name the limit on the rectangle so it is not left mysterious.
            var limitName = string.IsNullOrWhiteSpace(args.LimitName) ? "object size" : $"{args.LimitName} object size";

            // The change callback reports the new width and height for a rectangle. A null
            // rectangle means the limit was removed: the request is told and the editor is
            // dropped. The confirmation dialog guards that removal, and CloseSizeEditor is the
            // close path.
            SizeEditViewModel = new SizeEditRectangleViewModel(limit, rect =>
            {
                if (rect is not null)
                {
                    args.OnSizeChanged?.Invoke((float)rect.Width, (float)rect.Height);
                }
                else
                {
                    args.OnSizeCleared?.Invoke();
                    SizeEditViewModel = null;
                }
            },
            async () => await _dialogService.ShowConfirmAsync(
                "Remove size limit",
                $"Stop limiting the {limitName}? The trigger will accept objects of any size.",
                "Remove",
                "Keep"),
            CloseSizeEditor);
            // Stored only after the editor exists, so CloseSizeEditor from this editor, or from
            // the next request, fires this request's stop notification.
            _currentEditingStoppedCallback = args.OnEditingStopped;
        }
    }

    // USB/local cameras are captured by the embedded player directly, so there is
    // no stream for an external player to play.
    private bool IsExternalPlaybackSupported => !UsbDeviceUri.IsUsbUri(StreamUri);

    /// <summary>
    /// Whether gst-launch-1.0 is available to stream this camera externally. Always
    /// false for USB/local cameras.
    /// </summary>
    public bool IsGstreamerAvailable => IsExternalPlaybackSupported && _externalPlayerLauncherService.IsGstreamerAvailable;

    /// <summary>
    /// Whether ffplay is on PATH; hides the ffplay option when absent.
    /// </summary>
    public bool IsFfplayAvailable => IsExternalPlaybackSupported && _externalPlayerLauncherService.IsFfplayAvailable;

    /// <summary>
    /// Like the other players, hidden for USB and local cameras because they have no stream for an
    /// external player.
    /// </summary>
    public bool IsMpvAvailable => IsExternalPlaybackSupported && _externalPlayerLauncherService.IsMpvAvailable;

    /// <summary>
    /// Each external player gets the same transport and latency derived from the camera's RTSP
    /// settings.
    /// </summary>
    [RelayCommand]
    public void PlayWithGstreamer()
    {
        if (StreamUri is not null)
        {
            var (useTcp, latencyMs) = GetRtspTuning();
            _externalPlayerLauncherService.PlayWithGstreamer(StreamUri, useTcp, latencyMs);
        }
    }

    [RelayCommand]
    public void PlayWithFfplay()
    {
        if (StreamUri is not null)
        {
            var (useTcp, latencyMs) = GetRtspTuning();
            _externalPlayerLauncherService.PlayWithFfplay(StreamUri, useTcp, latencyMs);
        }
    }

    [RelayCommand]
    public void PlayWithMpv()
    {
        if (StreamUri is not null)
        {
            var (useTcp, latencyMs) = GetRtspTuning();
            _externalPlayerLauncherService.PlayWithMpv(StreamUri, useTcp, latencyMs);
        }
    }

    /// <summary>
    /// Cameras without RTSP settings, or whose settings resolve to null, get TCP with 1000 ms
    /// latency. Otherwise TCP is chosen exactly when the transport flags lack the UDP bit, so a
    /// UDP-capable setting keeps UDP.
    /// </summary>
    private (bool UseTcp, int LatencyMs) GetRtspTuning()
    {
        var settings = (_cameraModel.Config.ProtocolConfig as CameraProtocolRtspConfig)?.ResolveSettings();
        if (settings is null)
        {
            return (true, 1000);
        }
        return (((int)settings.Protocol & (int)RtspTransport.UDP) == 0, settings.LatencyMs);
    }

    /// <summary>
    /// Muting remembers the current level; unmuting restores it. Muting at 60 and unmuting returns
    /// to 60, and a remembered level of zero or less falls back to 100.
    /// </summary>
    [RelayCommand]
    private void ToggleMute()
    {
        if (Volume > 0)
        {
            this._volumeBeforeMute = Volume;
            Volume = 0;
        }
        else
        {
            Volume = _volumeBeforeMute > 0 ? _volumeBeforeMute : 100;
        }
    }

    public bool IsMuted => Volume <= 0;

    private int _volumeBeforeMute = 100;

    private void OnVolumeChanged()
    {
        _cameraModel.Volume = Volume;
    }

    /// <summary>
    /// Leaving Started restarts the warm-up measurement for the next start. The detection selection
    /// is cleared once the camera is neither connecting nor running, since those detections no
    /// longer apply.
    /// </summary>
    private void CameraStateChanged(object? sender, CaptureStatus e)
    {
        if (e != CaptureStatus.Started)
        {
            _startedAt = null;
            _isFpsStable = false;
        }
        if (e is not CaptureStatus.Connecting and not CaptureStatus.Started)
        {
            SelectDetection(null);
        }
        UpdateView($"capture state changed to {e}");
        IsAudioAvailable = _cameraModel.Capabilities.IsAudioAvailable;
    }

    /// <summary>
    /// The source string is only logged. Each call refreshes the log panel, signal-lost text and
    /// snapshot, then asks the parent to recompute the progress text.
    /// </summary>
    private void UpdateView(string source)
    {
        _logger.Info("Trigger UpdateView from {0}", source);
        UpdateLogViewVisibility();

        IsSignalLost = _cameraModel.IsSignalLost;
        var lostReason = _cameraModel.SignalLostReason;
        SignalLostDetail = string.IsNullOrWhiteSpace(lostReason)
            ? SignalLostDetailFallback
            : lostReason;

        UpdateLastFrameSnapshot();

        _parentViewModel.UpdateProgressView(null);
    }

    private void UpdateLastFrameSnapshot()
    {
        // LastFrameSnapshot is Avalonia-bound; marshal to UIThread before touching it.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(UpdateLastFrameSnapshot);
            return;
        }

        // The saved last frame is shown only before video arrives, in None or Connecting. It is
        // loaded once per such phase and released as soon as another state is reached.
        var showsSnapshot = _cameraModel.State is CaptureStatus.None or CaptureStatus.Connecting;
        if (showsSnapshot && LastFrameSnapshot is null)
        {
            try
            {
                var file = _cameraModel.SnapshotFilePath;
                if (File.Exists(file))
                {
                    // A missing file leaves the tile blank, and a failing load is logged without
                    // stopping the state update; the aspect ratio is retried because the snapshot
                    // may be the only size source.
                    LastFrameSnapshot = new Bitmap(file);
                    UpdateVideoAspectRatio();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to load last-frame snapshot for {0}", this.CameraName);
            }
        }
        else if (!showsSnapshot && LastFrameSnapshot is not null)
        {
            var old = LastFrameSnapshot;
            LastFrameSnapshot = null;
            // This Avalonia reference is the sole owner - dispose it once the
            // outgoing Image re-renders on the next UI pass.
            DisposeAfterRender(old);
        }
    }

    private void UpdateLogViewVisibility()
    {
        // The log panel shows while not playing (None, Connecting or Stopping), and only when both
        // the view options and the app configuration allow camera logs; otherwise any open panel
        // is disposed.
        bool mustBeVisible = _cameraModel?.State is CaptureStatus.None or CaptureStatus.Connecting or CaptureStatus.Stopping;
        if (!_options.ShowLogs)
        {
            mustBeVisible = false;
        }

        if (!this._configService.Config.ShowCameraLogs)
        {
            mustBeVisible = false;
        }

        if (mustBeVisible && LogViewModel is null)
        {
            LogViewModel = new CameraLogViewModel(this);
            LogViewModel.Initialize();
        }
        else if (!mustBeVisible && LogViewModel is not null)
        {
            LogViewModel?.Dispose();
            LogViewModel = null;
        }
    }

    /// <summary>
    /// States are checked in order: Connecting and Stopping have fixed texts, None shows nothing,
    /// and any other state reports Buffering during warm-up or while frames are stale.
    /// </summary>
    public string? GetCurrentProgressText()
    {
        if (_cameraModel.State == CaptureStatus.Connecting)
        {
            // Shows the camera's name while the connection is being made.
            return "Connecting to " + _cameraModel?.CameraName + "...";
        }

        if (_cameraModel.State == CaptureStatus.Stopping)
        {
            return "Disconnecting...";
        }

        if (_cameraModel?.State == CaptureStatus.None)
        {
            return null;
        }

        // Only the first few seconds after playback start are "warming up"; once the
        // stream has played for WarmupTimeout the pill can no longer be stuck on it.
        if (IsWarmingUp())
        {
            return "Buffering...";
        }

        // Past warmup, report buffering only while the most recent frame is stale.
        if (DateTime.Now - _lastFrameTime > FrameStarvationTimeout)
        {
            return "Buffering...";
        }

        return null;
    }

    // Warming up lasts until the measured short-window FPS falls inside the camera's
    // valid FPS range or WarmupTimeout has passed since playback started.
    private bool IsWarmingUp()
    {
        // Once stable, always stable until CameraStateChanged resets the flag when the state
        // leaves Started.
        if (_isFpsStable)
        {
            return false;
        }

        var capture = _cameraModel.LiveCapture;
        if (capture.State != CaptureStatus.Started)
        {
            return false;
        }

        // The warm-up clock starts at the first check made while Started, not at the state change
        // itself, because the field is only set here.
        _startedAt ??= DateTime.Now;
        if (DateTime.Now - _startedAt > WarmupTimeout)
        {
            _isFpsStable = true;
            return false;
        }

        if (capture.MeasuredFpsShortWindow is not { } measured)
        {
            return true; // no measurement window yet - no evidence of a stable stream
        }

        // The measured short-window FPS must fall inside the range derived from the nominal FPS.
        // Any measurement outside it keeps warm-up going until WarmupTimeout ends it.
        var (low, high) = CameraFpsMonitor.GetValidRange(capture.StreamInfo?.NominalFps);
        if (measured >= low && measured <= high)
        {
            _isFpsStable = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Attaches the camera-model handlers that UnsubscribeFromEvents removes; the two must stay
    /// symmetric so no handler outlives this view model.
    /// </summary>
    protected override void SubscribeToEvents()
    {
        _cameraModel.StateChanged += CameraStateChanged;
        _cameraModel.LiveCapture.EventSource.CapabilitiesChanged += OnCapabilitiesChanged;
        _cameraModel.StatisticsProvider.StatisticsChanged += OnStatisticsChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        _cameraModel.StateChanged -= CameraStateChanged;
        _cameraModel.LiveCapture.EventSource.CapabilitiesChanged -= OnCapabilitiesChanged;
        _cameraModel.StatisticsProvider.StatisticsChanged -= OnStatisticsChanged;
    }

    /// <summary>
    /// Reverses the constructor's subscriptions, closes editors and popups, and releases the
    /// snapshot. The box-style popup is only unhooked, and the actions popup is unhooked before it
    /// is disposed.
    /// </summary>
    public override void OnDispose()
    {
        _cameraModel.DetectionLayerAdded -= OnDetectionLayerAdded;
        _cameraModel.DetectionLayerRemoved -= OnDetectionLayerRemoved;
        // Walks the layers present now; layers removed earlier were already unsubscribed by
        // OnDetectionLayerRemoved.
        foreach (var layer in _cameraModel.DetectionLayers)
        {
            layer.CurrentDetectionsChanged -= OnDetectionsChanged;
        }

        _detectionStyleService.Changed -= OnDetectionStyleChanged;
        _videoFitService.Changed -= OnVideoFitChanged;
        _remoteAccess.ViewersChanged -= OnRemoteViewersChanged;

        if (_actionItem is not null)
        {
            _actionItem.ActionIsActivatedChanged -= OnCameraActionActivatedChanged;
        }

        _parentViewModel.PropertyChanged -= OnParentPropertyChanged;
        if (BoxStylePopup is not null)
        {
            BoxStylePopup.PropertyChanged -= OnBoxStylePopupPropertyChanged;
        }

        CloseOnvifPopup();

        LogViewModel?.Dispose();
        ClosePolygonEdit();
        CloseDetectionAreaEdit();
        PipelineChat?.Dispose();
        if (CameraActionsPopup is not null)
        {
            CameraActionsPopup.SizeEditRequested -= OnActionsPopupSizeEditRequested;
            CameraActionsPopup.PropertyChanged -= OnActionsPopupPropertyChanged;
            CameraActionsPopup.Dispose();
        }

        // Release the last-frame snapshot through the render queue rather than
        // disposing it while a bound Image may still be rendering it.
        var snapshot = LastFrameSnapshot;
        LastFrameSnapshot = null;
        if (snapshot is not null)
        {
            DisposeAfterRender(snapshot);
        }
    }

    /// <summary>
    /// Release a snapshot bitmap once Avalonia has had a chance to drop the <c>Image</c>
    /// bindings pointing at it, instead of disposing it synchronously.
    /// </summary>
    private static void DisposeAfterRender(Bitmap bitmap) =>
        Dispatcher.UIThread.Post(bitmap.Dispose, DispatcherPriority.Background);
}
