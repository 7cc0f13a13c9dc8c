/*
 * Drives one camera tile: it holds the tile's LiveCameraModel and swaps CurrentView between a
 * selected-camera view and an empty-tile view whenever the camera changes. CurrentView stays null
 * until OnInitialize calls UpdateCamera. Camera switches go through OnSelectedCameraChanged, which
 * starts the new capture through CameraRepository with UpdateCamera as its callback and then
 * releases the previous camera. Around that flow the tile relays fullscreen requests from its
 * view, keeps at most one preview detection layer on the camera, adds or edits camera configs
 * through dialogs, and shows a progress overlay while a dropped URL is resolved.
 */
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using FastCloner;
using DeepEqual.Syntax;
using RalteRex.Common.Services;
using RalteRex.Gui.AddCamera.ViewModels;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.Services;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Gui.Logging;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class LiveCameraViewModel : ViewModelBase
{
    /// <summary>
    /// When options is null the constructor falls back to a new LiveCameraViewOptions, which has
    /// every flag switched on.
    /// </summary>
    public delegate LiveCameraViewModel Factory(LiveCameraModel cameraModel,
        LiveCameraViewOptions? options = null);

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Cancelled on disposal so that a dropped-URL lookup still in flight stops; OnUrlDropped then
    /// returns without touching the tile.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private LiveCameraModel? _cameraModel;
    private readonly LogWindowService _logWindowService;
    private readonly LiveCameraViewOptions _options;
    private readonly CameraRepository _cameraRepository;
    private readonly CameraListProvider _cameraListProvider;
    private readonly CameraSelectedViewModel.Factory _cameraSelectedViewModelFactory;
    private readonly ConfigService _configService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// The layer for the model picked in the preview menu. There is at most one, and it is removed
    /// and disposed before any replacement is added.
    /// </summary>
    private DetectionLayer? _previewModelDetectionLayer;

    public LiveCameraViewModel(
        LiveCameraModel? cameraModel,
        LiveCameraViewOptions options,
        CameraRepository cameraRepository,
        CameraListProvider cameraListProvider,
        DetectionModelProvider detectionModelProvider,
        CameraSelectedViewModel.Factory cameraSelectedViewModelFactory,
        ConfigService configService,
        IDialogService dialogService,
        LogWindowService logWindowService)
    {
        _cameraModel = cameraModel;
        _options = options ?? new LiveCameraViewOptions();
        _cameraRepository = cameraRepository;
        _cameraListProvider = cameraListProvider;
        _cameraSelectedViewModelFactory = cameraSelectedViewModelFactory;
        _configService = configService;
        _dialogService = dialogService;
        _logWindowService = logWindowService;
        // The provider's list reference is taken once here, while GetCurrentCameras reads the
        // provider on every call.
        AvailableCameras = cameraListProvider.AvailableCameras;
        AvailableDetectionModels = detectionModelProvider.AvailableDetectionModels;

        _logger.Info("Created LiveCameraViewModel for camera {0}", _cameraModel?.CameraName ?? "null");
    }

    public List<CameraConfig> AvailableCameras { get; }
    public IReadOnlyList<DetectionModel> AvailableDetectionModels { get; }
    public LiveCameraModel? CameraModel => _cameraModel;

    /// <summary>
    /// Opens the log window showing this tile's camera.
    /// </summary>
    public void ShowCameraLog()
    {
        var cameraName = _cameraModel?.CameraName;
        if (!string.IsNullOrWhiteSpace(cameraName))
            _logWindowService.ShowCameraLog(cameraName);
    }
    public event EventHandler<LiveCameraModel?>? CameraChanged;

    /// <summary>
    /// Fired when this tile is maximized or restored. The boolean is the new state.
    /// </summary>
    public event EventHandler<bool>? ToggleFullscreenRequested;
    /// <summary>
    /// Plain state: UpdateCamera copies it into each new view, but setting it does not change the
    /// view already shown.
    /// </summary>
    public bool IsFullscreen { get; set; }

    public LiveCameraViewOptions Options => _options;

    /// <summary>
    /// Set by OnSelectedModelChanged even when the tile has no camera; null means no preview model.
    /// </summary>
    public string? SelectedPreviewModelId { get; internal set; }

    [ObservableProperty]
    private CameraProgressIndicatorViewModel? _cameraProgressIndicator;

    protected override void OnInitialize()
    {
        UpdateCamera(_cameraModel);
    }

    [ObservableProperty] private CameraViewModelBase _currentView;

    [ObservableProperty] private double _referenceTileAspectRatio;

    /// <summary>
    /// Forces the host camera to be the specified <paramref name="liveCameraModel"/>
    /// </summary>
    public void UpdateCamera(LiveCameraModel? liveCameraModel)
    {
        // The view is rebuilt even when the same model is passed again; only CameraChanged depends
        // on the reference actually changing.
        var cameraModelChanged = false;
        if (_cameraModel != liveCameraModel)
        {
            _cameraModel = liveCameraModel;
            cameraModelChanged = true;
        }

        if (CurrentView != null)
        {
            // Detach before disposing so the outgoing view can no longer raise fullscreen requests
            // through this tile.
            CurrentView.FullscreenToggleRequested -= FullscreenToggleRequested;
            CurrentView?.Dispose();
        }

        if (liveCameraModel != null)
        {
            CurrentView = _cameraSelectedViewModelFactory(this, _options);
        }
        else
        {
            // The empty tile gets this view model, and with it the camera choice menu, only when
            // ShowCameraChoiceContextMenu is on.
            CurrentView = new CameraNotSelectedViewModel(_options.ShowCameraChoiceContextMenu ? this : null);
        }

        // Fullscreen state and the handler are set before Initialize, so the new view starts in
        // the tile's current state.
        CurrentView.IsFullscreen = IsFullscreen;
        CurrentView.FullscreenToggleRequested += FullscreenToggleRequested;
        CurrentView.Initialize();

        // Raised after the new view is in place, and only when the camera model reference changed.
        if (cameraModelChanged)
            CameraChanged?.Invoke(this, liveCameraModel);

        _logger.Info("Updated view of camera {0} to {1}", _cameraModel?.CameraName, CurrentView.GetType().Name);
    }

    /// <summary>
    /// Replaces the preview detection layer. The old layer is removed from the camera and disposed
    /// first, then a layer for model is loaded and added. Passing null only removes the layer. With
    /// no camera, only the id is recorded.
    /// </summary>
    public async void OnSelectedModelChanged(DetectionModel? model)
    {
        SelectedPreviewModelId = model?.Id;

        if (_cameraModel == null) return;

        if (_previewModelDetectionLayer != null)
        {
            await _cameraModel.RemoveDetectionLayer(_previewModelDetectionLayer);
            await _previewModelDetectionLayer.DisposeAsync();
            _previewModelDetectionLayer = null;
        }

        if (model != null)
        {
            _previewModelDetectionLayer = new DetectionLayer(model, _configService);
            _previewModelDetectionLayer.LoadDetectionModel(CancellationToken.None);
            await _cameraModel.AddDetectionLayer(_previewModelDetectionLayer);
        }
    }

    /// <summary>
    /// Null clears the tile and its progress overlay. Otherwise GetAndStart receives UpdateCamera
    /// as its callback and is awaited first. Only after that is the previously shown camera
    /// released, using the id captured before anything changed.
    /// </summary>
    public async void OnSelectedCameraChanged(Guid? selected)
    {
        _logger.UserAction("Select camera {0}", selected?.ToString() ?? "null");

        var previousCameraId = _cameraModel?.CameraId;

        if (selected == null)
        {
            UpdateCamera(null);
            UpdateProgressView(null);
        }
        else
        {
            var liveCameraModel = await _cameraRepository.GetAndStart(selected.Value, UpdateCamera);
            _logger.Info("Started capture from: {0}", liveCameraModel?.CameraName);
        }

        // View has been transferred so the capturer can be disposed
        if (previousCameraId != null)
            await _cameraRepository.ReleaseCamera(previousCameraId.Value);
    }

    /// <summary>
    /// Logs the maximize or restore, then re-raises it with this tile as sender, so listeners see
    /// the tile rather than its inner view.
    /// </summary>
    private void FullscreenToggleRequested(object? sender, bool fullscreen)
    {
        _logger.LogUserAction(
            "{0} camera {1}",
            [fullscreen ? "Maximized" : "Restored", _cameraModel?.CameraName ?? "null"]);
        ToggleFullscreenRequested?.Invoke(this, fullscreen);
    }

    internal List<CameraConfig> GetCurrentCameras() => _cameraListProvider.AvailableCameras;

    /// <summary>
    /// A cancelled dialog returns null and adds nothing; otherwise the config is added to the
    /// camera list and shown in this tile.
    /// </summary>
    internal async Task OnAddNewCamera()
    {
        var newConfig = new CameraConfig
        {
            Id = Guid.NewGuid(),
            Name = "New Camera",
            Path = "",
            Zones = new(),
        };

        var result = await _dialogService.ShowAddCameraAsync(newConfig);
        if (result == null) return;

        _logger.LogUserAction("Added camera {0} from an empty tile", result.Config.Name);

        var added = _cameraListProvider.AddCamera(result.Config);
        OnSelectedCameraChanged(added.Id);
    }

    internal async Task OnEditCamera()
    {
        // Copied to a local so the model being edited stays fixed while the dialog is open, even
        // if the tile switches camera in the meantime.
        var cameraModel = _cameraModel;
        if (cameraModel == null) return;

        var current = _cameraListProvider.AvailableCameras.FirstOrDefault(c => c.Id == cameraModel.CameraId);
        if (current == null) return;

        // The dialog edits a deep clone, so cancelling leaves the stored config untouched; the
        // deep comparison below skips saving when nothing changed.
        var editableClone = FastCloner.FastCloner.DeepClone(current);
        var result = await _dialogService.ShowEditCameraAsync(editableClone, false);

        if (result != null && !result.Config.IsDeepEqual(current))
        {
            _cameraListProvider.UpdateCamera(result.Config);
            cameraModel.UpdateConfig(result.Config);
        }
    }

    internal void OnDrawPolygon()
    {
        CurrentView?.OnDrawPolygon();
    }

    internal void OnEditDetectionAreas()
    {
        CurrentView?.OnEditDetectionAreas();
    }

    internal string? CameraName => _cameraModel?.CameraName;

    internal string? GetPlaybackGraph()
    {
        return CurrentView?.GetPlaybackGraph();
    }

    /// <summary>
    /// Shows a progress overlay while the dropped address is resolved. On cancellation it returns
    /// without clearing the overlay. On an error, or when no stream is found, it logs and clears
    /// the overlay. On success it adds a camera named after the page title, clears the overlay and
    /// switches to that camera.
    /// </summary>
    internal async Task OnUrlDropped(string url)
    {
        UpdateProgressView("Loading camera from dropped url");
        _logger.Info("Resolving a stream from the dropped url {0}", url);

        string? cameraUrl;
        string title;
        try
        {
            (cameraUrl, title) = await LiveCameraHelpers.GetCameraUrlAndName(url, _disposeCts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to resolve a stream from the dropped url {0}", url);
            UpdateProgressView(null);
            return;
        }

        if (cameraUrl == null)
        {
            _logger.Warn("No playable stream found at the dropped url {0}", url);
            UpdateProgressView(null);
            return;
        }

        var cameraConfig = _cameraListProvider.AddCamera(title, cameraUrl);
        UpdateProgressView(null);
        OnSelectedCameraChanged(cameraConfig.Id);
    }

    /// <summary>
    /// Fired when this tile is dropped onto another tile.
    /// </summary>
    public event EventHandler<CameraDroppedEventArgs>? CameraDropped;

    /// <summary>
    /// Notifies subscribers that this tile was dropped onto <paramref name="targetVm"/>.
    /// </summary>
    internal void OnCameraDropped(LiveCameraViewModel targetVm)
    {
        CameraDropped?.Invoke(this, new CameraDroppedEventArgs(this, targetVm));
    }

    /// <summary>
    /// A null progressText asks the current view for its own text. If that is also null, the
    /// indicator is disposed and removed. Otherwise the indicator is created and initialized once,
    /// and later calls only replace its text. All of this runs inside the dispatcher call.
    /// </summary>
    internal void UpdateProgressView(string? progressText = null)
    {
        Dispatcher.CurrentDispatcher.Invoke(() =>
        {
            if (progressText == null)
                progressText = GetCurrentProgressText();
            if (progressText == null)
            {
                CameraProgressIndicator?.Dispose();
                CameraProgressIndicator = null;
            }
            else if (CameraProgressIndicator == null)
            {
                CameraProgressIndicator = new CameraProgressIndicatorViewModel(progressText);
                CameraProgressIndicator.Initialize();
            }
            else
            {
                CameraProgressIndicator.Text = progressText;
            }
        });
    }

    private string? GetCurrentProgressText()
    {
        // Only a selected-camera view reports progress; the empty tile yields null, which removes
        // the overlay.
        if (CurrentView is CameraSelectedViewModel cameraSelectedViewModel)
            return cameraSelectedViewModel.GetCurrentProgressText();

        return null;
    }

    /// <summary>
    /// Cancels any pending URL lookup first, then detaches the fullscreen handler before disposing
    /// the overlay and the view.
    /// </summary>
    public override void OnDispose()
    {
        _disposeCts.Cancel();
        _disposeCts.Dispose();

        if (CurrentView != null)
            CurrentView.FullscreenToggleRequested -= FullscreenToggleRequested;
        CameraProgressIndicator?.Dispose();
        CurrentView?.Dispose();
    }
}

/// <summary>
/// Switches for which optional tile controls appear, each defaulting to true.
/// ShowCameraChoiceContextMenu decides whether an empty tile offers the camera choice menu.
/// </summary>
public class LiveCameraViewOptions
{
    public bool ShowLogs { get; set; } = true;
    public bool ShowFullscreenButton { get; set; } = true;
    public bool ShowRecordButton { get; set; } = true;
    public bool ShowCameraChoiceContextMenu { get; set; } = true;
    public bool ShowModelChoiceContextMenu { get; set; } = true;
    public bool ShowCameraName { get; set; } = true;
}
