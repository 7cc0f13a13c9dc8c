/*
 * Collects ONVIF credentials for a detected device and checks them by querying it. On success it
 * passes the device name, the credentials and the first profile's RTSP stream URI to the parent
 * dialog.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Controls.DialogHost;
using RalteRex.Common.Mvvm;
using SharpOnvifClient;
using SharpOnvifCommon.Onvif;

namespace RalteRex.Gui.AddCamera.ViewModels;

internal partial class AddCameraPasswordViewModel : ViewModelBase
{
    private readonly OnvifDeviceViewModel _device;

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private bool isValid;

    public AddCameraPasswordViewModel(AddCameraDialogViewModel parent, OnvifDeviceViewModel device)
    {
        Parent = parent;
        _device = device;
    }

    public AddCameraDialogViewModel Parent { get; }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Recomputed on every property change, so validity follows both fields being non-blank.
        this.IsValid = !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
        base.OnPropertyChanged(e);
    }

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string error = string.Empty;

    [RelayCommand]
    public async Task Next()
    {
        try
        {
            Error = string.Empty;
            IsLoading = true;
            var client = new SimpleOnvifClient(_device.Address, Username, Password, true);
            var deviceInfo = await client.GetDeviceInformationAsync();
            var profiles = await client.GetProfilesAsync();
            // Only the first profile is used, since the loop breaks after reporting it; with no
            // profiles, nothing is reported and no error is shown.
            foreach (var profile in profiles.Profiles)
            {
                var streamUri = await client.GetStreamUriAsync(profile.token, TransportProtocol.RTSP);
                Parent.OnCredentialsProvided(_device.Name, Username, Password, streamUri.Uri);
                break;
            }
        }
        catch (Exception)
        {
            // Any failure, including a network error, shows this same credentials message.
            Error = "Invalid Username/Password";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
