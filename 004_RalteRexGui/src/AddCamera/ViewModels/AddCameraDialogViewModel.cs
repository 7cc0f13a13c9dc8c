/*
 * Runs the add/edit camera dialog as a series of child pages placed in CurrentView: the discovery
 * page, the password page for a network device, and the manual form. Child pages call the internal
 * methods here to move to the next page. Every manual form gets the same CameraConfig, so settings
 * written to it are seen by whichever form is shown. OnInitialize shows the discovery page only
 * when no page is set yet, so a page chosen earlier, such as by EditCamera, is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentAvalonia.UI.Controls;
using RalteRex.Common;
using RalteRex.Common.Controls.DialogHost;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Services;
using RalteRex.Gstreamer.Devices;

namespace RalteRex.Gui.AddCamera.ViewModels;

public partial class AddCameraDialogViewModel : ViewModelBaseWithCurrentView
{
    public delegate AddCameraDialogViewModel Factory(CameraConfig config);

    /// <summary>
    /// Shared with every manual form created here; SelectUsbCamera writes into it before the form
    /// is built.
    /// </summary>
    private readonly CameraConfig _config;
    private readonly LiveCameraModel.Factory _liveCameraModelFactory;
    private readonly LiveCameraViewModel.Factory _liveCameraViewModelFactory;
    private readonly CameraRepository _cameraRepository;
    private readonly UsbCameraDeviceService _usbCameraDeviceService;
    private readonly CameraListProvider _cameraListProvider;

    [ObservableProperty]
    public partial string Title { get; set; } = "Add Camera";

    public AddCameraDialogViewModel(
        CameraConfig config,
        LiveCameraModel.Factory liveCameraModelFactory,
        LiveCameraViewModel.Factory liveCameraViewModelFactory,
        CameraRepository cameraRepository,
        UsbCameraDeviceService usbCameraDeviceService,
        CameraListProvider cameraListProvider)
    {
        _config = config;
        _liveCameraModelFactory = liveCameraModelFactory;
        _liveCameraViewModelFactory = liveCameraViewModelFactory;
        _cameraRepository = cameraRepository;
        _usbCameraDeviceService = usbCameraDeviceService;
        _cameraListProvider = cameraListProvider;
    }

    protected override void OnInitialize()
    {
        if (CurrentView is null)
        {
            // The discovery page receives the configured camera paths so it can mark USB devices
            // that are already added.
            CurrentView = new AddCameraInitialViewModel(this, _usbCameraDeviceService, ConfiguredPaths());
        }
    }

    /// <summary>
    /// Collects the paths of cameras already in the list, dropping null or whitespace paths, in a
    /// case-insensitive set, so "A" and "a" count as one entry.
    /// </summary>
    private IReadOnlyCollection<string> ConfiguredPaths() =>
        _cameraListProvider.AvailableCameras
            .Select(c => c.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    [RelayCommand]
    public void Cancel()
    {
        // Closes the dialog host registered under this name, which ends the dialog without saving
        // anything from here.
        DialogHost.Close("EditCamerasDialogHost");
    }

    internal void SelectCamera(OnvifDeviceViewModel device)
    {
        CurrentView = new AddCameraPasswordViewModel(this, device);
    }

    internal void SelectUsbCamera(UsbCameraDevice device)
    {
        // Replaces any earlier protocol settings with the USB device's name, API and preferred
        // format, before the form that reads _config is created.
        _config.ProtocolConfig = new CameraProtocolUsbConfig
        {
            DeviceName = device.DisplayName,
            Api = device.Api,
            Format = device.PreferredFormat,
        };

        // The URL comes from UsbDeviceUri.Create on the device path, the same form the discovery
        // page uses when it checks for already configured paths.
        CurrentView = CreateManualView(
            cameraName: device.DisplayName,
            cameraUrl: UsbDeviceUri.Create(device.DevicePath));
    }

    internal void EditCamera(bool showPreview = true)
    {
        // Editing reuses the manual form with the existing _config and changes only the title and
        // button text; showPreview lets the caller turn the preview off.
        Title = "Edit Camera";
        CurrentView = new AddCameraManualViewModel(
            this,
            _config,
            _liveCameraModelFactory,
            _liveCameraViewModelFactory,
            _cameraRepository,
            _usbCameraDeviceService)
        {
            IsEditing = true,
            OkButtonText = "Save Changes",
            ShowPreview = showPreview,
        };
    }
    
    internal void OnCredentialsProvided(string name, string username, string password, string uri)
    {
        // The credentials are placed in the user-info part of the URI; a string UriBuilder cannot
        // parse throws here, before the page changes.
        var builder = new UriBuilder(uri)
        {
            UserName = username,
            Password = password,
        };
        
        var uri2 = builder.Uri.ToString();
        
        CurrentView = new AddCameraManualViewModel(
            this,
            _config,
            _liveCameraModelFactory,
            _liveCameraViewModelFactory,
            _cameraRepository,
            _usbCameraDeviceService)
        {
            CameraName = name,
            CameraUrl = uri2,
            Username = username,
            Password = password,
            AreCredentialsVisible = true,
        };
    }

    internal void ManualEntry()
    {
        // Opens the form with no prefilled name or URL.
        CurrentView = new AddCameraManualViewModel(
            this,
            _config,
            _liveCameraModelFactory,
            _liveCameraViewModelFactory,
            _cameraRepository,
            _usbCameraDeviceService);
    }

    /// <summary>
    /// Builds a manual form prefilled with a name and URL; either may be null, leaving that field
    /// empty.
    /// </summary>
    private AddCameraManualViewModel CreateManualView(
        string? cameraName,
        string? cameraUrl)
    {
        var vm = new AddCameraManualViewModel(
            this,
            _config,
            _liveCameraModelFactory,
            _liveCameraViewModelFactory,
            _cameraRepository,
            _usbCameraDeviceService)
        {
            CameraName = cameraName,
            CameraUrl = cameraUrl,
        };

        return vm;
    }
}
