/*
 * Backs the settings page. Most properties read the current config from ConfigService and, when
 * set, save a copy of the whole config record with one field changed. Other properties cover
 * theme, rendering options, plugin settings sections, remote access settings, version info and a
 * live uptime display. A DispatcherTimer started in the constructor refreshes the uptime every
 * second until OnDispose stops it and disposes the plugin sections' view models.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Helpers;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.Helpers;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Remote;
using RalteRex.Gui.Services;
using RalteRex.Gui.ViewModels;
using RalteRex.Common.Mvvm;
using RalteRex.Gstreamer.Helpers;
using System.Reflection;

namespace RalteRex.Gui.ApplicationRoot.Pages
{
    internal partial class SettingsPageViewModel : ViewModelBase
    {
        private readonly AppAppearanceService _appAppearanceService;
        private readonly ConfigService _configService;

        private DispatcherTimer _timer;

        public RemoteAccessSettingsViewModel RemoteAccess { get; }

        public SettingsPageViewModel(AppAppearanceService appAppearanceService, ConfigService configService, DetectionStyleService detectionStyleService, PluginsService pluginsService, RemoteAccessSettingsViewModel remoteAccess)
        {
            RemoteAccess = remoteAccess;
            PluginSections = pluginsService.CreateSettingsSections();

            _appAppearanceService = appAppearanceService;
            _configService = configService;

            DetectionBoxStyle = new DetectionBoxStyleViewModel(detectionStyleService, Guid.Empty);

            // The timer runs from construction on, not from initialization, so it ticks as soon as
            // the view model exists.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.0)
            };
            _timer.Tick += TimerTick;
            _timer.Start();

            // The brush list is loaded for the current theme and reloaded whenever the theme
            // changes.
            AllBrushResources = ThemeHelper.GetBrushes();
        }

        public string GstreamerVersion => GstHelper.GetGstreamerVersion();
        public string GstreamerPath => GstHelper.GetGstreamerPath();

        /// <summary>
        /// Reads the informational version attribute of the entry assembly and returns an empty
        /// string if there is no entry assembly or no such attribute.
        /// </summary>
        public string CurrentVersion => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? String.Empty;

        public string[] AppThemes => _appAppearanceService.AppThemes;
        public VideoRenderingMode[] RenderingModes => (VideoRenderingMode[])Enum.GetValues(typeof(VideoRenderingMode));

        public string CurrentAppTheme
        {
            get => _appAppearanceService.CurrentTheme;
            set
            {
                // Brush values depend on the theme, so the list is re-read after switching.
                _appAppearanceService.SetTheme(value);
                AllBrushResources = ThemeHelper.GetBrushes();
            }
        }

        public VideoRenderingMode CurrentRenderingMode
        {
            get => _configService.Config.VideoRenderingModel;
            set
            {
                // The old value is captured before saving. The restart flag is true when this
                // assignment changed the mode and false when it wrote the same value again.
                var v = _configService.Config.VideoRenderingModel;
                // The with expression copies the config record, replacing just this field, and
                // Save persists the copy; the other setters follow the same pattern.
                _configService.Save(_configService.Config with { VideoRenderingModel = value });
                IsRenderingModeRestartRequired = v != value;
            }
        }

        [ObservableProperty]
        bool isRenderingModeRestartRequired;

        public bool BurnTimestampInRecordings
        {
            get => _configService.Config.BurnTimestampInRecordings;
            set
            {
                _configService.Save(_configService.Config with { BurnTimestampInRecordings = value });
            }
        }

        public VideoFitMode[] VideoFitModes => (VideoFitMode[])Enum.GetValues(typeof(VideoFitMode));
        public VideoFitMode CurrentVideoFitMode
        {
            get => _configService.Config.VideoFitMode;
            set
            {
                _configService.Save(_configService.Config with { VideoFitMode = value });
            }
        }

        public DetectionResizeMode[] DetectionResizeModes => (DetectionResizeMode[])Enum.GetValues(typeof(DetectionResizeMode));
        public DetectionResizeMode CurrentDetectionResizeMode
        {
            get => _configService.Config.DetectionResizeMode;
            set
            {
                _configService.Save(_configService.Config with { DetectionResizeMode = value });
            }
        }

        public DetectionChannelOrder[] DetectionChannelOrders => (DetectionChannelOrder[])Enum.GetValues(typeof(DetectionChannelOrder));
        public DetectionChannelOrder CurrentDetectionChannelOrder
        {
            get => _configService.Config.DetectionChannelOrder;
            set
            {
                _configService.Save(_configService.Config with { DetectionChannelOrder = value });
            }
        }

        public DetectionBoxStyleViewModel DetectionBoxStyle { get; }

        public IReadOnlyList<PluginSettingsSectionViewModel> PluginSections { get; }

        public string OpenAiApiKey
        {
            get => _configService.Config.OpenAiApiKey;
            set => _configService.Save(_configService.Config with { OpenAiApiKey = value });
        }

        [ObservableProperty]
        List<ResourceEntry> allBrushResources = new();
        [ObservableProperty]
        string uptimeString = "";

        /// <summary>
        /// Measures from App.StartupTime in local time and formats with up to five units.
        /// </summary>
        private void UpdateStartupTime()
        {
            TimeSpan diff = DateTime.Now - App.StartupTime;
            UptimeString = diff.ToShortStr(maxUnits: 5);
        }

        private void TimerTick(object sender, EventArgs e)
        {
            UpdateStartupTime();
        }

        /// <summary>
        /// Unhooks and stops the timer so it no longer ticks against this instance, then disposes
        /// each plugin section's view model, since they were created in the constructor.
        /// </summary>
        public override void OnDispose()
        {
            _timer.Tick -= TimerTick;
            _timer.Stop();
            foreach (var s in PluginSections)
                s.ViewModel.Dispose();
        }

        [RelayCommand]
        public void Crash ()
        {
            // Throws an exception from a command.
            throw new Exception("Crash test");
        }

        [RelayCommand]
        public void CrashNative()
        {
            throw new Exception("Crash test");
        }

        public delegate SettingsPageViewModel Factory();
    }
}
