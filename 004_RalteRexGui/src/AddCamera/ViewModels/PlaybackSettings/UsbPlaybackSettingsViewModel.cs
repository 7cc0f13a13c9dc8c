using Avalonia.Collections;

using RalteRex.Common.Mvvm;
using RalteRex.Gstreamer.Devices;
using RalteRex.Gui.Configuration.Cameras;

namespace RalteRex.Gui.AddCamera.ViewModels.PlaybackSettings;

/// <summary>
/// One row in the format list. The first entry has no <see cref="Format"/> — it is the
/// "whatever the device is already doing" choice, and selecting it leaves the configured
/// format empty.
/// </summary>
public sealed record UsbCameraFormatOption(UsbCameraFormat? Format, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Edits the USB part of a camera config in place; the device is null when no matching camera is
/// connected.
/// </summary>
public class UsbPlaybackSettingsViewModel : ViewModelBase
{
    private readonly CameraProtocolUsbConfig _usbConfig;
    private readonly Action _protocolConfigUpdated;

    public UsbPlaybackSettingsViewModel(CameraProtocolUsbConfig usbConfig, UsbCameraDevice? device, Action protocolConfigUpdated)
    {
        _usbConfig = usbConfig;
        _protocolConfigUpdated = protocolConfigUpdated;

        // When the device is missing, the name stored in the config is shown, then a fixed label
        // if that is null too.
        DeviceName = device?.DisplayName ?? usbConfig.DeviceName ?? "Unknown device";
        DeviceApi = device?.ApiName ?? "not connected";
        IsConnected = device is not null;

        var options = new List<UsbCameraFormatOption>
        {
            new(null, DefaultOptionLabel(device))
        };
        // With no device, the list holds only the device-default entry, plus a saved format if
        // there is one.
        options.AddRange((device?.Formats ?? []).Select(f => new UsbCameraFormatOption(f, f.ToString())));
        Formats = options;

        // A format saved in the project might not be offered any more — the device was
        // unplugged, or the project was opened on another machine. Keeping it in the list
        // means opening this dialog does not rewrite the configuration just by displaying it.
        if (usbConfig.Format is not null && Formats.All(o => o.Format != usbConfig.Format))
            Formats.Add(new UsbCameraFormatOption(usbConfig.Format, $"{usbConfig.Format} (not offered now)"));
    }

    public string DeviceName { get; }
    public string DeviceApi { get; }
    public bool IsConnected { get; }

    public List<UsbCameraFormatOption> Formats { get; }

    public UsbCameraFormatOption SelectedFormat
    {
        // A null configured format matches the first entry, the device default, by its null
        // Format.
        get => Formats.FirstOrDefault(o => o.Format == _usbConfig.Format) ?? Formats[0];
        set
        {
            if (_usbConfig.Format == value.Format)
                return;

            _usbConfig.Format = value.Format;
            // Only SelectedFormat is raised; the device name, API and format list are fixed once
            // the constructor has run.
            OnPropertyChanged();
            _protocolConfigUpdated();
        }
    }

    /// <summary>
    /// The label names the device's preferred format when it has one, for example "Device default
    /// (preferred)".
    /// </summary>
    private static string DefaultOptionLabel(UsbCameraDevice? device)
    {
        var preferred = device?.PreferredFormat;
        return preferred is null ? "Device default" : $"Device default ({preferred})";
    }
}
