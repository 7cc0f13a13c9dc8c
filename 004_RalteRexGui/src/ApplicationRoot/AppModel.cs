using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Configuration;
using RalteRex.Common.Diagnostics;
using RalteRex.Common.Mvvm;
using RalteRex.Common.Services;
using RalteRex.Gui.CameraSet;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.Actions.Services;
using RalteRex.Gui.Events;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.PackageManager;
using RalteRex.Gui.Services;
using RalteRex.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace RalteRex.Gui.ApplicationRoot
{
    /// <summary>
    /// Owns the startup sequence and the list of camera sets. It keeps the stored configuration in
    /// step with the one active GridCameraSetModel.
    /// </summary>
    public class AppModel : IDisposable
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly ConfigService _configService;
        private readonly CameraConfigService _cameraConfigService;
        private readonly CameraListViewModelProvider _cameraProviderService;
        private readonly AppAppearanceService _appearanceService;
        private readonly IAudioAlertService _audioAlertService;
        private readonly GridCameraSetModel.Factory _cameraSetModelFactory;
        private readonly CameraRepository _cameraRepository;
        private readonly ActionsRunnerService _actionsRunnerService;
        private readonly DetectionModelProvider _detectionModelProvider;
        private readonly PluginsService _pluginsService;
        private readonly EventLogService _eventLogService;
        private readonly AutomaticConfigSaveService _configSaveService;
        private readonly GpuResetMonitor _gpuResetMonitor;
        private readonly Remote.RemoteAccessController _remoteAccess;
        private ContentionListener? _contentionListener;

        private readonly UiFreezeWatchdog _uiFreezeWatchdog = new();
        private readonly MemoryMonitor _memoryMonitor = new();
        public string SelectedPage { get; set; } = "";

        public AppModel(
            ConfigService settingsService,
            CameraListProvider cameraListProvider,
            CameraConfigService cameraConfigService,
            CameraListViewModelProvider cameraProviderService,
            AppAppearanceService appearanceService,
            IAudioAlertService audioAlertService,
            GridCameraSetModel.Factory cameraSetModelFactory,
            CameraRepository cameraRepository,
            ActionsRunnerService actionsRunnerService,
            DetectionModelProvider detectionModelProvider,
            PluginsService pluginsService,
            EventLogService eventLogService,
            GpuResetMonitor gpuResetMonitor,
            Remote.RemoteAccessController remoteAccess)
        {
            _remoteAccess = remoteAccess;
            _gpuResetMonitor = gpuResetMonitor;
            _configService = settingsService;
            _cameraConfigService = cameraConfigService;
            _cameraProviderService = cameraProviderService;
            _appearanceService = appearanceService;
            _audioAlertService = audioAlertService;
            _cameraSetModelFactory = cameraSetModelFactory;
            _cameraRepository = cameraRepository;
            _actionsRunnerService = actionsRunnerService;
            _detectionModelProvider = detectionModelProvider;
            _pluginsService = pluginsService;
            _eventLogService = eventLogService;
            // The save service takes GetConfig as a delegate, so each save builds a fresh snapshot
            // that includes the active set's live settings instead of a copy taken here.
            _configSaveService = new AutomaticConfigSaveService(
                _configService,
                GetConfig);
        }

        public GridCameraSetModel? ActiveCameraSet { get; set; }

        /// <summary>
        /// Built from the stored config on each enumeration; unsaved changes in the active model
        /// are not shown here.
        /// </summary>
        public IEnumerable<CameraSetSummary> AvailableCameraSets =>
            _configService.Config.CameraSets.Select(c => new CameraSetSummary(c.Id, c.Name, GridLayouts.Get(c)));

        /// <summary>
        /// Fires after <see cref="SwitchCameraSet"/> has swapped <see cref="ActiveCameraSet"/>.
        /// Parameter is the newly activated model. Each set switch creates a new
        /// GridCameraSetModel instance, so listeners use this to follow the active set.
        /// </summary>
        public event EventHandler<GridCameraSetModel>? CameraSetChanged;

        internal async Task InitializeConfig()
        {
            var sw = Stopwatch.StartNew();
            _logger.Info("AppModel::InitializeConfig");
            // Plugins are loaded before the configuration is initialised. Everything after the
            // next line reads _configService.Config, so it must come after Initalize.
            await _pluginsService.LoadPlugins();
            _configService.Initalize();
            StartLockDiagnostics();
            _eventLogService.Initialize();
            _actionsRunnerService.Initalize(_configService.Config.Actions);
            _cameraConfigService.Initalize();
            _audioAlertService.Initialize();

            _detectionModelProvider.Initialize(RalteRex.Common.Helpers.EnvHelper.GetModelsPath());
            // A default model is installed only when the models folder gave the provider none.
            DefaultModelInstaller.InstallIfNoModels(_detectionModelProvider);
            _logger.Info("AppModel::InitializeConfig done ({0} ms)", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Reports any thread that waits longer than
        /// <see cref="ContentionListener.ReportThreshold"/> on a lock.
        /// </summary>
        private void StartLockDiagnostics()
        {
            _contentionListener = new ContentionListener();
            _logger.Info("Lock contention listener started (reporting blocks over {0:F0} ms)", ContentionListener.ReportThreshold.TotalMilliseconds);
        }

        internal async Task Initalize()
        {
            _logger.Info("AppModel::Initalize");

            _appearanceService.Initialize();

            _logger.Info("Starting actions...");

            // Actions are started before the first camera set is switched to.
            await _actionsRunnerService.Start();
            _logger.Info("Starting actions [done]");

            // The saved current set is started. SwitchCameraSet also falls back to the first set
            // if its ID is not found.
            var set = _configService.Config.GetCurrentCameraSetSettings();
            await SwitchCameraSet(set.Id);

            // Automatic saving starts only after the first set is active, so every save already
            // includes that set's live settings.
            _configSaveService.Initialize();
            _remoteAccess.StartIfEnabled();

            // Monitors are started last, once the configuration is loaded and the cameras are up.
            _uiFreezeWatchdog.Start();
            _memoryMonitor.Start();
            _gpuResetMonitor.Start();

            _logger.Info("AppModel::Initalize finished");
        }

        internal async Task SwitchCameraSet(Guid id)
        {
            var sets = _configService.Config.CameraSets;
            // An unknown ID falls back to the first set. This needs at least one set to exist,
            // which DeleteCameraSet maintains.
            var camSet = sets.FirstOrDefault(c => c.Id == id) ?? sets.First();

            var previousSet = ActiveCameraSet;
            var cameraSetModel = _cameraSetModelFactory();
            cameraSetModel.LoadCameras(camSet);
            // The new model becomes active, and CameraSetChanged fires, before its cameras are
            // started.
            SetCameraSet(cameraSetModel);

            // The selected ID is stored in the config so the automatic save persists it and the
            // next start reopens this set.
            _configService.Config.SelectedCameraSetId = camSet.Id;
            _logger.Info("Starting cameras for camera set {0}", camSet.Name);
            var models = cameraSetModel.CameraItems
                .Where(c => c.Camera != null)
                .Select(c => c.Camera!)
                .ToList();
            await _cameraRepository.EnsureCamerasStarted(models);

            // The previous set is torn down only after the new one is active and its
            // cameras have been started.
            if (previousSet != null)
                await previousSet.Unload();
        }

        internal Guid AddCameraSet(string name, GridLayout layout)
        {
            var set = MultiCameraViewConfigFactory.Create(name, layout);
            _configService.Config.CameraSets.Add(set);
            return set.Id;
        }

        internal void RenameCameraSet(Guid id, string newName)
        {
            var settings = _configService.Config.CameraSets.FirstOrDefault(c => c.Id == id);
            if (settings is null) return;
            settings.Name = newName;

            if (ActiveCameraSet?.Id == id)
            {
                // The live model is renamed too; GetConfig replaces the list entry with the active
                // model's settings, which would otherwise restore the old name.
                ActiveCameraSet.Name = newName;
            }
        }

        /// <summary>Number of cameras currently placed on a set's grid, i.e. how many cameras that set actually shows.</summary>
        internal int GetAssignedCameraCount(Guid id)
            => GetCurrentSetConfig(id)?.Cameras.Count(c => c.CameraId != Guid.Empty) ?? 0;

        /// <summary>
        /// Applies a new grid shape to an existing camera set while keeping the set's ID.
        ///
        /// Occupied cells keep their row/column if the new layout still has that tile; cells
        /// whose tile is gone move to the remaining free tiles, and a camera that finds no free
        /// tile is unassigned. If the set is the active one, it is reloaded.
        /// </summary>
        internal async Task ChangeCameraSetLayout(Guid id, GridLayout layout)
        {
            var settingsList = _configService.Config.CameraSets;
            var index = settingsList.FindIndex(c => c.Id == id);
            // The active set's model holds edits not yet written back to the config list, so its
            // live settings are read first; otherwise a relayout would drop them.
            var current = GetCurrentSetConfig(id); // live model settings first, in case such a set is active right now
            if (index < 0 || current is null) return;

            // Recast occupied cells onto the new grid's tiles at the same row/column.
            var placed = new Dictionary<GridTile, CameraGridItemConfig>();
            var unplaced = new List<CameraGridItemConfig>();
            // Walking the old layout's tiles fixes the order in which displaced cameras are
            // reseated.
            foreach (var oldTile in GridLayouts.Get(current).Tiles)
            {
                var cell = current.Cameras.FirstOrDefault(c =>
                    c.Row == oldTile.Row && c.Column == oldTile.Column && c.CameraId != Guid.Empty);
                if (cell is null) continue;
                var newTile = layout.Tiles.FirstOrDefault(t => t.Row == oldTile.Row && t.Column == oldTile.Column);
                if (newTile is not null)
                    placed[newTile] = cell;
                else
                    unplaced.Add(cell); // that spot no longer exists; reseat it somewhere free
            }

            // Free tiles are those of the new layout not already claimed at the same row/column,
            // dequeued in the layout's tile order, so displaced cameras fill the earliest free
            // tiles.
            var free = new Queue<GridTile>(layout.Tiles.Where(t => !placed.ContainsKey(t)));
            foreach (var cell in unplaced)
            {
                if (free.Count == 0)
                {
                    // No spare tile left: the camera is unassigned.
                    _logger.Info("Layout change of '{0}' unassigns camera {1}", current.Name, cell.CameraId);
                    continue;
                }
                placed[free.Dequeue()] = cell;
            }

            // A fresh config is built for the new layout, and the ID is kept so the selected-set
            // ID and any references to this set still match.
            var relayouted = MultiCameraViewConfigFactory.Create(current.Name, layout) with { Id = current.Id };
            foreach (var cell in relayouted.Cameras)
            {
                // This relies on every cell the factory creates lying on one of the layout's
                // tiles.
                var tile = layout.Tiles.First(t => t.Row == cell.Row && t.Column == cell.Column);
                if (placed.TryGetValue(tile, out var source))
                {
                    cell.CameraId = source.CameraId;
                    cell.IsFullscreen = source.IsFullscreen;
                }
            }

            // The list entry is replaced in place so the set keeps its position. If the set is
            // active, it is reloaded so the model shows the new grid; otherwise GetConfig would
            // write the old live layout back over it.
            settingsList[index] = relayouted;
            if (ActiveCameraSet?.Id == id)
                await SwitchCameraSet(id);
        }

        private CameraSetConfig? GetCurrentSetConfig(Guid id)
        {
            if (ActiveCameraSet?.Id == id)
                return ActiveCameraSet.GetSettings();
            return _configService.Config.CameraSets.FirstOrDefault(c => c.Id == id);
        }

        internal void ReorderCameraSets(IReadOnlyList<Guid> orderedIds)
        {
            var sets = _configService.Config.CameraSets;
            var byId = sets.ToDictionary(c => c.Id);
            var reordered = new List<CameraSetConfig>(sets.Count);
            foreach (var setId in orderedIds)
            {
                // Remove makes duplicate or unknown IDs in orderedIds count only once or not at
                // all.
                if (byId.Remove(setId, out var set))
                    reordered.Add(set);
            }

            // Sets not named in the new order keep their relative order at the end.
            reordered.AddRange(sets.Where(c => byId.ContainsKey(c.Id)));
            // The existing list is refilled rather than replaced, so holders of this list instance
            // see the new order.
            sets.Clear();
            sets.AddRange(reordered);
        }

        /// <summary>
        /// Removes a camera set. The last remaining set cannot be deleted. If the set being
        /// deleted is the active one, the active set moves to the first remaining set before
        /// the removal.
        /// </summary>
        internal async Task DeleteCameraSet(Guid id)
        {
            var settings = _configService.Config.CameraSets;
            // With at least two sets, a replacement other than the deleted one always exists
            // below.
            if (settings.Count <= 1)
                throw new InvalidOperationException("Cannot delete the last camera set.");

            var isActive = ActiveCameraSet?.Id == id;
            // Switching first means the set is never removed while its model is still active, and
            // SwitchCameraSet unloads the old model.
            if (isActive)
            {
                var replacementSet = settings.First(c => c.Id != id);
                await SwitchCameraSet(replacementSet.Id);
            }

            settings.RemoveAll(c => c.Id == id);
        }

        public AppConfig GetConfig()
        {
            // The list is copied so that putting in the live settings does not change the stored
            // config.
            var sets = new ConfigList<CameraSetConfig>(_configService.Config.CameraSets);
            if (ActiveCameraSet is not null)
            {
                var liveSettings = ActiveCameraSet.GetSettings();
                // If the active set is no longer in the list, its live settings are left out.
                var index = sets.FindIndex(c => c.Id == liveSettings.Id);
                if (index >= 0)
                    sets[index] = liveSettings;
            }

            // A copy is returned via the with-expression, and _configService.Config itself is not
            // changed.
            return _configService.Config with
            {
                AppTheme = _appearanceService.CurrentTheme,
                SelectedMainPage = SelectedPage,
                CameraSets = sets,
                Actions = _actionsRunnerService.GetConfig()
            };
        }

        private void SetCameraSet(GridCameraSetModel cameraSet)
        {
            ActiveCameraSet = cameraSet;
            CameraSetChanged?.Invoke(this, cameraSet);
        }

        public void Dispose()
        {
            _uiFreezeWatchdog.Dispose();
            _memoryMonitor.Dispose();
            _gpuResetMonitor.Dispose();
            _configSaveService.Dispose();
        }
    }

    class AppViewModel : ViewModelBase
    {
        private readonly AppModel _model;

        public AppViewModel(
            AppModel model,
            MainWindowViewModel mainWindowViewModel)
        {
            _model = model;
            MainWindowViewModel = mainWindowViewModel;
        }

        /// <summary>
        /// The order matters: configuration and services first, then the main window view model,
        /// then actions and the first camera set.
        /// </summary>
        protected override async void OnInitialize()
        {
            await _model.InitializeConfig();
            MainWindowViewModel.Initialize();
            await _model.Initalize();
        }

        public MainWindowViewModel MainWindowViewModel { get; }
        
    }
}
