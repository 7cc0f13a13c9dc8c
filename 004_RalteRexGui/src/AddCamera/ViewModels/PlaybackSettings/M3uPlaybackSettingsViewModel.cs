using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.AddCamera.ViewModels.PlaybackSettings;

/// <summary>
/// The M3U protocol has no playback settings; there is nothing to configure.
/// </summary>
public class M3uPlaybackSettingsViewModel : ViewModelBase;
