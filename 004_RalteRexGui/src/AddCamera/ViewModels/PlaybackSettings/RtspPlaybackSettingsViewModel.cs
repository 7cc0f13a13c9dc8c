/*
 * Presents an RTSP camera's playback configuration for editing: a choice of preset profile or
 * Custom, plus transport, jitter buffer latency and audio. Every setter writes straight into the
 * shared config object, raises change notifications for all bound properties, then calls the
 * supplied callback so the owner can react. The latency and audio getters read resolved settings,
 * not the stored fields, so they show the values in effect for the current profile.
 */
using Avalonia.Collections;

using RalteRex.Common.Mvvm;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Gui.Configuration.Cameras;

namespace RalteRex.Gui.AddCamera.ViewModels.PlaybackSettings;

public sealed record RtspProfileOption(RtspProfile Profile, string Name, string Description)
{
    public override string ToString() => Name;
}

public sealed record RtspProtocolOption(RtspProtocol Protocol, string Name)
{
    public override string ToString() => Name;
}

public class RtspPlaybackSettingsViewModel : ViewModelBase
{
    private readonly CameraProtocolRtspConfig _rtspConfig;
    private readonly Action _protocolConfigUpdated;
    
    public RtspPlaybackSettingsViewModel(CameraProtocolRtspConfig protocolConfig, Action protocolConfigUpdated)
    {
        Protocols =
        [
            new RtspProtocolOption(RtspProtocol.TCP, RtspProfileSettings.ProtocolName(RtspProtocol.TCP)),
            new RtspProtocolOption(RtspProtocol.UDP, RtspProfileSettings.ProtocolName(RtspProtocol.UDP)),
            new RtspProtocolOption(RtspProtocol.UDPMulticast, RtspProfileSettings.ProtocolName(RtspProtocol.UDPMulticast))
        ];
        _rtspConfig = protocolConfig;
        _protocolConfigUpdated = protocolConfigUpdated;

        // The list is the presets in RtspProfiles.Presets order with the Custom entry appended
        // last; CurrentOption depends on Custom being last when it falls back to Profiles[^1].
        Profiles = [.. RtspProfiles.Presets
            .Select(p => new RtspProfileOption(p.Profile, p.DisplayName, p.Description)),
            new RtspProfileOption(RtspProfile.Custom, "Custom",
                "Set the transport and jitter buffer by hand. Everything else keeps the "
                + "values the app used before profiles existed.")];
    }

    public List<RtspProfileOption> Profiles { get; }

    // A configured profile that is not among the options is shown as "Custom",
    // the last entry in the list.
    private RtspProfileOption CurrentOption =>
        Profiles.FirstOrDefault(p => p.Profile == _rtspConfig.Profile) ?? Profiles[^1];

    public RtspProfileOption SelectedProfile
    {
        get => CurrentOption;
        set
        {
            // Re-selecting the profile already stored returns early, so no notifications fire and
            // the callback is not called.
            if (_rtspConfig.Profile == value.Profile)
                return;

            // Entering Custom from a preset carries the preset's numbers over, so switching
            // profile does not also mean re-typing the jitter buffer.
            if (value.Profile == RtspProfile.Custom)
            {
                var settings = _rtspConfig.ResolveSettings();
                _rtspConfig.Protocol = settings.Protocol;
                _rtspConfig.Latency = settings.LatencyMs;
                _rtspConfig.AudioEnabled = settings.AudioEnabled;
            }

            // Profile is assigned only after the resolved values are copied, so ResolveSettings
            // above runs on the config as it stood under the previous profile.
            _rtspConfig.Profile = value.Profile;
            RaiseAllChanged();
            _protocolConfigUpdated();
        }
    }

    public List<RtspProtocolOption> Protocols { get; }

    public bool IsCustom => _rtspConfig.Profile == RtspProfile.Custom;

    public string ProfileDescription => CurrentOption.Description;

    public string EffectiveSummary => _rtspConfig.ResolveSettings().Summary;

    public RtspProtocolOption SelectedProtocol
    {
        // A stored protocol missing from the list is shown as the first option, TCP, without
        // writing anything back to the config.
        get => Protocols.FirstOrDefault(p => p.Protocol == _rtspConfig.Protocol) ?? Protocols[0];
        set
        {
            if (_rtspConfig.Protocol != value.Protocol)
            {
                _rtspConfig.Protocol = value.Protocol;
                RaiseAllChanged();
                _protocolConfigUpdated();
            }
        }
    }

    public int Latency
    {
        // The setter compares against the stored Latency field, which can differ from the resolved
        // value this getter returns.
        get => _rtspConfig.ResolveSettings().LatencyMs;
        set
        {
            // Values below 100 are raised to 100: entering 40 stores 100, while 250 is stored
            // unchanged.
            value = Math.Max(value, 100);
            if (_rtspConfig.Latency != value)
            {
                _rtspConfig.Latency = value;
                RaiseAllChanged();
                _protocolConfigUpdated();
            }
        }
    }

    public bool AudioEnabled
    {
        get => _rtspConfig.ResolveSettings().AudioEnabled;
        set
        {
            if (_rtspConfig.AudioEnabled != value)
            {
                _rtspConfig.AudioEnabled = value;
                RaiseAllChanged();
                _protocolConfigUpdated();
            }
        }
    }

    /// <summary>
    /// One change can alter the shown profile, IsCustom, the description and the effective summary
    /// together, so every bound property is notified at once.
    /// </summary>
    private void RaiseAllChanged()
    {
        OnPropertyChanged(nameof(SelectedProfile));
        OnPropertyChanged(nameof(SelectedProtocol));
        OnPropertyChanged(nameof(Latency));
        OnPropertyChanged(nameof(AudioEnabled));
        OnPropertyChanged(nameof(IsCustom));
        OnPropertyChanged(nameof(ProfileDescription));
        OnPropertyChanged(nameof(EffectiveSummary));
    }
}
