/*
 * Backs the manual add or edit camera form, whose name and URL are read and written directly on a
 * shared CameraConfig. After initialization, each URL change cancels the previous probe, closes
 * any open preview and tries to start a camera from the config. For a bare IP address it first
 * checks for ONVIF and, on success, switches the parent dialog to a credentials view. A started
 * camera picks a USB or RTSP settings view, then becomes the preview or is released at once. Edits
 * from the settings view restart the preview, and Save closes the dialog with the config.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Controls.DialogHost;
using RalteRex.Common.Mvvm;
using RalteRex.Gstreamer.Devices;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Gui.AddCamera.ViewModels.PlaybackSettings;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.LiveCamera.LiveCameraModel;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Services;
using RalteRex.Helpers;

namespace RalteRex.Gui.AddCamera.ViewModels;

internal partial class AddCameraManualViewModel : ViewModelBase
{
    /// <summary>
    /// Edited in place by the name and URL setters and by the protocol settings views; Save returns
    /// this same instance.
    /// </summary>
    private readonly CameraConfig _config;
    private LiveCameraModel.Factory _liveCameraModelFactory;
    private readonly LiveCameraViewModel.Factory _liveCameraViewModelFactory;
    private readonly CameraRepository _cameraRepository;
    private readonly UsbCameraDeviceService _usbCameraDeviceService;
    /// <summary>
    /// Set in GetCameraModel so that ReleaseCameraModel knows whether to hand the camera back to
    /// the repository by config id or to dispose the model itself.
    /// </summary>
    private bool _isCameraFromRepository;

    /// <summary>
    /// When false, a started model is used only to choose the protocol settings view and is then
    /// released.
    /// </summary>
    public bool ShowPreview { get; internal set; } = true;
    public string OkButtonText { get; set; } = "Add Camera";
    public string CancelButtonText { get; set; } = "Cancel";

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private bool areCredentialsVisible;

    [ObservableProperty]
    private string validationMessage = string.Empty;
    [ObservableProperty]
    private bool isValid;

    public AddCameraManualViewModel(
        AddCameraDialogViewModel parent, CameraConfig config,
        LiveCameraModel.Factory liveCameraModelFactory, LiveCameraViewModel.Factory liveCameraViewModelFactory,
        CameraRepository cameraRepository, UsbCameraDeviceService usbCameraDeviceService)
    {
        Parent = parent;
        _config = config;
        _liveCameraModelFactory = liveCameraModelFactory;
        _liveCameraViewModelFactory = liveCameraViewModelFactory;
        _cameraRepository = cameraRepository;
        _usbCameraDeviceService = usbCameraDeviceService;
        // IsValid is set here directly because OnPropertyChanged ignores changes until
        // initialization.
        UpdateIsValid();
    }

    public bool IsEditing { get; internal set; }


    protected override void OnInitialize()
    {
        // When editing, the first probe takes the already configured camera from the repository;
        // later URL edits always pass false and build a new model.
        OnUrlChanged(CameraUrl, IsEditing);
        UpdateIsValid();
        base.OnInitialize();
    }

    public AddCameraDialogViewModel Parent { get; }

    [RelayCommand]
    public void Save()
    {
        // The result carries the same config object that this view edited.
        DialogHost.Close("EditCamerasDialogHost", new EditCameraResult { Config = _config });
    }

    public string CameraName
    {
        get => _config.Name;
        set
        {
            // The equality check avoids raising a change, and so restarting the probe, when the
            // value is unchanged.
            if (_config.Name != value)
            {
                _config.Name = value; OnPropertyChanged();
            }
        }
    }

    public string CameraUrl
    {
        get => _config.Path;
        set
        {
            if (_config.Path != value)
            {
                // IsUrlEditable and UsbDeviceDescription are derived from the path, so they are
                // notified together with it.
                _config.Path = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsUrlEditable));
                OnPropertyChanged(nameof(UsbDeviceDescription));
            }
        }
    }

    public bool IsUrlEditable
        => !UsbDeviceUri.IsUsbUri(CameraUrl);

    public string UsbDeviceDescription
        => UsbDeviceUri.ToDisplayString(CameraUrl, (_config.ProtocolConfig as CameraProtocolUsbConfig)?.DeviceName);

    private void UpdateIsValid()
    {
        // Both fields need non-whitespace text; for example, name "Door" with URL "  " gives
        // false.
        IsValid = !string.IsNullOrWhiteSpace(CameraUrl) && !string.IsNullOrWhiteSpace(CameraName);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // While _isInitialized is false, changes are neither forwarded to bindings nor able to
        // start a probe.
        if (!_isInitialized)
        {
            return;
        }

        if (e.PropertyName == nameof(CameraUrl))
        {
            OnUrlChanged(CameraUrl, false);
        }

        // Every change, including IsValid itself, re-evaluates validity; the generated IsValid
        // setter only notifies when the value differs, so this re-entry stops after one level.
        UpdateIsValid();
        base.OnPropertyChanged(e);
    }

    private async Task ClosePreview()
    {
        var previewViewModel = PreviewViewModel;
        if (previewViewModel == null) return;

        // Cleared before the awaits so bindings drop the view and a second call finds null and
        // returns.
        PreviewViewModel = null;

        await ReleaseCameraModel(previewViewModel.CameraModel);
        previewViewModel.Dispose();
    }

    private async Task ReleaseCameraModel(LiveCameraModel? model)
    {
        // A repository camera is handed back by config id and the model argument is then ignored.
        if (_isCameraFromRepository)
        {
            await _cameraRepository.ReleaseCamera(_config.Id);
        }
        else if (model != null)
        {
            await model.DisposeAsync();
        }
    }

    /// <summary>
    /// Replaced on every URL change; only the ONVIF detection observes its token.
    /// </summary>
    private CancellationTokenSource _cameraUrlChangedCancellation = new CancellationTokenSource();

    private async void OnUrlChanged(string cameraUrl, bool userCameraFromRepository)
    {
        // Cancelling makes an in-flight ONVIF check for an older URL throw
        // OperationCanceledException, which that call's catch swallows.
        _cameraUrlChangedCancellation.Cancel();
        _cameraUrlChangedCancellation = new CancellationTokenSource();

        try
        {
            await CloseCameraPrevieIfOpened();

            if (string.IsNullOrWhiteSpace(cameraUrl))
            {
                return;
            }

            // A non-null ONVIF result swaps the parent's current view, but this method still goes
            // on to try the URL as typed.
            if (IsIpAddress(cameraUrl) && cameraUrl.Length > 5)
            {
                var onvifAddress = await OnvifDetector.SupportsOnvifAsync(cameraUrl, _cameraUrlChangedCancellation.Token);
                if (onvifAddress != null)
                {
                    Parent.CurrentView =
                        new AddCameraPasswordViewModel(
                            Parent,
                            new OnvifDeviceViewModel
                            {
                                Name = CameraName, Address = onvifAddress,
                            });
                }
            }

            var cameraModel = await GetCameraModel(userCameraFromRepository);
            if (cameraModel == null)
            {
                ValidationMessage = "Failed to connect to camera. Please check the URL and try again.";
                return;
            }

            // The settings view is chosen only after connecting succeeded, from the started model.
            await UpdateProtocolSettingsView(cameraModel);

            if (ShowPreview)
            {
                ShowCameraPreview(cameraModel);
            }
            else
            {
                // Released right away so no stream stays open without a preview.
                await ReleaseCameraModel(cameraModel);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ShowCameraPreview(LiveCameraModel cameraModel)
    {
        var options = new LiveCameraViewOptions
        {
            ShowLogs = false,
            ShowRecordButton = false,
            ShowFullscreenButton = false,
            ShowCameraName = false,
            ShowCameraChoiceContextMenu = false,
            ShowModelChoiceContextMenu = false,
        };

        var viewModel = _liveCameraViewModelFactory(cameraModel, options);
        // Initialized before assignment so bindings see a ready view model.
        viewModel.Initialize();
        PreviewViewModel = viewModel;
        IsPreviewOpen = true;
    }

    private async Task CloseCameraPrevieIfOpened()
    {
        if (IsPreviewOpen)
        {
            await ClosePreview();
            // IsPreviewOpen is tracked apart from PreviewViewModel and is cleared only after the
            // close finished.
            IsPreviewOpen = false;
        }
    }

    private async Task UpdateProtocolSettingsView(LiveCameraModel cameraModel)
    {
        // The USB check uses the URL rather than the model, so it takes precedence over the
        // playback type.
        if (UsbDeviceUri.IsUsbUri(CameraUrl))
        {
            await UpdateUsbSettingsView();
            return;
        }

        if (cameraModel.PlaybackType == PlaybackType.Rtsp)
        {
            // An existing RTSP config is reused so earlier edits persist; otherwise a default is
            // stored on the config, replacing settings of another protocol.
            CameraProtocolRtspConfig? config = _config.ProtocolConfig as CameraProtocolRtspConfig;
            if (config == null)
            {
                config = CameraProtocolRtspConfig.CreateDefault();
                _config.ProtocolConfig = config;
            }

            PlaybackProtocolSettingsView = new RtspPlaybackSettingsViewModel(config, OnProtocolConfigUpdated);
        }
        else
        {
            // Other playback types have no settings panel.
            PlaybackProtocolSettingsView = null;
        }
    }

    [ObservableProperty]
    private ViewModelBase? playbackProtocolSettingsView;

    private async Task UpdateUsbSettingsView()
    {
        var config = _config.ProtocolConfig as CameraProtocolUsbConfig;
        if (config == null)
        {
            config = new CameraProtocolUsbConfig();
            _config.ProtocolConfig = config;
        }

        // The device list is read on the thread pool and matched by path ignoring case; with no
        // device path in the URI, device stays null.
        var devicePath = UsbDeviceUri.TryGetDevicePath(CameraUrl);
        var device = devicePath != null
            ? (await Task.Run(_usbCameraDeviceService.GetDevices))
            .FirstOrDefault(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
            : null;

        // A stored device name is kept and only a missing one is filled, while the API is
        // overwritten whenever a device matches.
        config.DeviceName ??= device?.DisplayName;
        if (device != null)
        {
            config.Api = device.Api;
        }
        PlaybackProtocolSettingsView = new UsbPlaybackSettingsViewModel(config, device, OnProtocolConfigUpdated);
    }


    /// <summary>
    /// Callback for the settings views; it always builds a fresh model and shows it without
    /// consulting ShowPreview.
    /// </summary>
    private async void OnProtocolConfigUpdated()
    {
        await CloseCameraPrevieIfOpened();

        var model = await GetCameraModel(useCameraModelFromRepository: false);
        if (model == null)
            return;

        ShowCameraPreview(model);
    }

    private async Task<LiveCameraModel?> GetCameraModel(bool useCameraModelFromRepository)
    {
        // Recorded before starting so the later release matches where this model came from.
        _isCameraFromRepository = useCameraModelFromRepository;

        if (useCameraModelFromRepository)
        {
            return await _cameraRepository.GetAndStart(_config.Id);
        }
        else
        {
            var cameraModel = _liveCameraModelFactory(_config);
            await cameraModel.Start();
            return cameraModel;
        }
    }

    [ObservableProperty]
    private LiveCameraViewModel? previewViewModel;

    [ObservableProperty]
    private bool isPreviewOpen;

    public override void OnDispose()
    {
        // The close runs in the background without being awaited, and any exception from it is
        // discarded, so disposal does not wait for the camera to stop.
        Task.Run(async () =>
        {
            try
            {
                await ClosePreview();
            }
            catch
            {
            }
        });
        base.OnDispose();
    }

    
    private static bool IsIpAddress(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;
    
        // Input with a colon is left to IPAddress.TryParse, which handles IPv6 text.
        if (input.Contains(':'))
        {
            return IPAddress.TryParse(input, out _);
        }
    
        var parts = input.Split('.');
    
        if (parts.Length != 4)
            return false;
    
        // Check each part is between 0–255
        foreach (var part in parts)
        {
            if (!byte.TryParse(part, out _))
                return false;
        }
    
        return true;
    }
}
