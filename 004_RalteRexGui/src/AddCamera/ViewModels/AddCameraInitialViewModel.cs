/*
 * Fills the dialog's first page by running two searches in the background as soon as the page is
 * created: ONVIF discovery for network video transmitters and enumeration of local USB cameras.
 * Results go into two observable lists with a loading flag each. Choosing an entry in either list
 * tells the parent dialog, which then replaces this page. USB entries are flagged as already added
 * by comparing their device URI with the configured paths passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentAvalonia.UI.Controls;
using RalteRex.Common.Mvvm;
using RalteRex.Gstreamer.Devices;
using SharpOnvifClient;
using Avalonia.Threading;

namespace RalteRex.Gui.AddCamera.ViewModels;

internal partial class AddCameraInitialViewModel : ViewModelBase
{
    private AddCameraDialogViewModel _parent;
    private readonly UsbCameraDeviceService _usbCameraDeviceService;
    /// <summary>
    /// Case-insensitive set of configured camera paths, built by the parent.
    /// </summary>
    private readonly IReadOnlyCollection<string> _configuredPaths;

    public ObservableCollection<OnvifDeviceViewModel> DiscoveredDevices { get; } = new();

    public ObservableCollection<UsbCameraDeviceViewModel> ConnectedCameras { get; } = new();

    [ObservableProperty]
    public partial OnvifDeviceViewModel? SelectedDevice { get; set; }

    [ObservableProperty]
    public partial UsbCameraDeviceViewModel? SelectedConnectedCamera { get; set; }
    
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial bool IsLoadingConnectedCameras { get; set; } = true;

    public AddCameraInitialViewModel(
        AddCameraDialogViewModel parent,
        UsbCameraDeviceService usbCameraDeviceService,
        IReadOnlyCollection<string> configuredPaths)
    {
        _parent = parent;
        _usbCameraDeviceService = usbCameraDeviceService;
        _configuredPaths = configuredPaths;
        // Both searches start on thread-pool threads from the constructor, so they run at the same
        // time.
        _ = Task.Run(DiscoverDevices);
        Task.Run(DiscoverConnectedCameras);
    }

    [RelayCommand]
    public void ManualEntry()
    {
        _parent.ManualEntry();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The null check matters because clearing the selection also raises a change.
        if (e.PropertyName == nameof(SelectedDevice) && SelectedDevice is not null)
        {
            _parent.SelectCamera(SelectedDevice);
        }

        if (e.PropertyName == nameof(SelectedConnectedCamera))
        {
            var selectedCamera = SelectedConnectedCamera;
            // Only entries marked selectable move on to the USB form; picking any other entry does
            // nothing.
            if (selectedCamera?.IsSelectable == true)
            {
                _parent.SelectUsbCamera(selectedCamera.Device);
            }
        }

        // The parent switches the page before the base raises PropertyChanged.
        base.OnPropertyChanged(e);
    }

    private async Task DiscoverDevices()
    {
        try
        {
            IsLoading = true;
            
            // Waits up to 5000 ms with no multicast retries, asks only for the
            // NetworkVideoTransmitter type, and reports each device through the callback as it
            // answers.
            await new OnvifDiscoveryClient().DiscoverAsync(
                OnDeviceDiscovered,
                timeoutMs: 5000,
                multicastDiscoveryRetryCount: 0,
                "NetworkVideoTransmitter");
        }
        catch (Exception)
        {
            // ignored
        }
        finally
        {
            // Clears the flag after a timeout and after an error alike.
            IsLoading = false;
        }
    }

    private void DiscoverConnectedCameras()
    {
        IReadOnlyList<UsbCameraDevice> devices;

        try
        {
            IsLoadingConnectedCameras = true;
            // A failure to list devices gives an empty list, so the page still stops loading.
            devices = _usbCameraDeviceService.GetDevices();
        }
        catch
        {
            devices = Array.Empty<UsbCameraDevice>();
        }

        // The list is filled on the UI thread because the bound ObservableCollection is changed
        // there.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var device in devices)
            {
                // Converts the path to the same URI form the parent stores for USB cameras, so the
                // comparison with configured paths can match.
                var devicePath = UsbDeviceUri.Create(device.DevicePath);

                var deviceVm = new UsbCameraDeviceViewModel()
                {
                    Device = device,
                    IsAlreadyAdded = _configuredPaths.Contains(devicePath, StringComparer.OrdinalIgnoreCase),
                };
                
                ConnectedCameras.Add(deviceVm);
            }

            // Cleared inside the posted action, so the flag ends only after every entry has been
            // added.
            IsLoadingConnectedCameras = false;
        });
    }


    private void OnDeviceDiscovered(OnvifDiscoveryResult device)
    {
        var url = device.Addresses.FirstOrDefault() ?? string.Empty;
        
        Uri.TryCreate(url, UriKind.Absolute, out var uri);

        DiscoveredDevices.Add(new OnvifDeviceViewModel
        {
            Name = device.Name,
            Address = url,
            Ip = uri?.Host  ?? string.Empty
        });
    }
}
