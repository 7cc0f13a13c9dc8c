/*
 * Drives the live camera page: a tab per camera set, the grid view model of the active set, and
 * commands to add, rename, delete and reorder sets through AppModel. AppModel is the source of
 * truth. Tabs are rebuilt from it after each change, and the grid view model is replaced whenever
 * it raises CameraSetChanged. Writing SelectedCameraSetTab from code would fire the user-switch
 * handler, so every such write is wrapped in the _suppressTabSelectionHandling flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Gui.CameraSet;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Logging;
using RalteRex.Gui.Services;
using RalteRex.Gui.ViewModels.Dialogs;
using RalteRex.Common.Mvvm;
using NLog;
using System.Collections.ObjectModel;

namespace RalteRex.Gui.ApplicationRoot.Pages
{
    internal partial class LiveCameraPageViewModel : ViewModelBase
    {
        private readonly GridCameraSetViewModel.Factory _cameraSetViewModelFactory;
        private readonly AppModel _appModel;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// While true, tab selection changes come from code and must not call SwitchCameraSet.
        /// </summary>
        private bool _suppressTabSelectionHandling;

        public ObservableCollection<CameraSetSummary> CameraSetTabs { get; } = new ObservableCollection<CameraSetSummary>();

        public LiveCameraPageViewModel(AppModel appModel, GridCameraSetViewModel.Factory cameraSetViewModelFactory, IDialogService dialogService)
        {
            _appModel = appModel;
            _cameraSetViewModelFactory = cameraSetViewModelFactory;
            _dialogService = dialogService;
        }

        protected override void OnInitialize()
        {
            RefreshCameraSetTabs();
            if (_appModel.ActiveCameraSet != null)
            {
                CurrentCameraSet = _cameraSetViewModelFactory(_appModel.ActiveCameraSet);
                CurrentCameraSet.Initialize();
            }
        }

        /// <summary>
        /// Clearing and refilling the collection and reselecting the active set would otherwise
        /// look like user tab clicks, so the flag is held for the whole rebuild, and the finally
        /// block resets it even if enumeration throws.
        /// </summary>
        private void RefreshCameraSetTabs()
        {
            _suppressTabSelectionHandling = true;
            try
            {
                CameraSetTabs.Clear();
                foreach (var set in _appModel.AvailableCameraSets)
                    CameraSetTabs.Add(set);

                // Selects the tab whose Id matches the active set; with no active set or no match
                // this is null.
                SelectedCameraSetTab = CameraSetTabs.FirstOrDefault(t => t.Id == _appModel.ActiveCameraSet?.Id);
            }
            finally
            {
                _suppressTabSelectionHandling = false;
            }
            // CanDeleteCameraSet is computed from the tab count and has no backing field, so its
            // change is raised by hand after each rebuild.
            OnPropertyChanged(nameof(CanDeleteCameraSet));
        }

        [ObservableProperty]
        private GridCameraSetViewModel currentCameraSet;

        [ObservableProperty]
        private CameraSetSummary selectedCameraSetTab;

        public bool CanDeleteCameraSet => CameraSetTabs.Count > 1;

        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null value, as when a selected tab vanishes, is ignored. The switch itself leads to
        /// CameraSetChanged, which swaps the grid.
        /// </summary>
        partial void OnSelectedCameraSetTabChanged(CameraSetSummary value)
        {
            if (_suppressTabSelectionHandling || value == null)
                return;
            _logger.LogUserAction("Switched to camera grid '{0}'", value.Name);
            _appModel.SwitchCameraSet(value.Id);
        }

        [RelayCommand]
        private async Task AddCameraSet()
        {
            // A new set starts with a uniform 2×2 layout suggested in the dialog; a null result
            // means the dialog was cancelled.
            var result = await _dialogService.ShowCameraSetDialogAsync("New Camera Set", "Create", "", GridLayouts.Uniform(2, 2));
            if (result == null)
                return;
            var id = _appModel.AddCameraSet(result.Name, result.Layout);
            await _appModel.SwitchCameraSet(id);
            RefreshCameraSetTabs();
        }

        [RelayCommand]
        private async Task RenameCameraSet(CameraSetSummary summary)
        {
            var result = await _dialogService.ShowCameraSetDialogAsync("Edit Camera Set", "Save", summary.Name, summary.Layout);
            if (result == null)
                return;

            _appModel.RenameCameraSet(summary.Id, result.Name);

            // The layout counts as changed if its Id, row count or column count differs. For
            // example, with 6 cameras assigned and a new 2×2 layout with 4 tiles, unassigned is 2
            // and the user is asked first.
            if (result.Layout.Id != summary.Layout.Id || result.Layout.Rows != summary.Layout.Rows || result.Layout.Cols != summary.Layout.Cols)
            {
                var occupied = _appModel.GetAssignedCameraCount(summary.Id);
                int unassigned = occupied - result.Layout.Tiles.Count;
                if (unassigned > 0)
                {
                    if (!await _dialogService.ShowConfirmAsync("Change Layout",
                        $"The new layout has room for {result.Layout.Tiles.Count} cameras, so {unassigned} camera(s) will be unassigned. Continue?",
                        "OK", "Cancel"))
                    {
                        // The rename above is already applied, so tabs are rebuilt on cancel too,
                        // even though the layout stays.
                        RefreshCameraSetTabs();
                        return;
                    }
                }
                await _appModel.ChangeCameraSetLayout(summary.Id, result.Layout);
            }
            RefreshCameraSetTabs();
        }

        /// <summary>
        /// Sends the Ids in the current tab order, so the tabs collection must already be in the
        /// desired order when this is called.
        /// </summary>
        internal void CommitCameraSetOrder()
        {
            _appModel.ReorderCameraSets(CameraSetTabs.Select(t => t.Id).ToList());
        }

        [RelayCommand]
        private async Task DeleteCameraSet(CameraSetSummary summary)
        {
            // The last remaining set cannot be deleted.
            if (!CanDeleteCameraSet)
                return;
            if (!await _dialogService.ShowConfirmAsync("Delete Camera Set", $"Are you sure you want to delete '{summary.Name}'?", "OK", "Cancel"))
                return;
            await _appModel.DeleteCameraSet(summary.Id);
            RefreshCameraSetTabs();
        }

        protected override void SubscribeToEvents()
        {
            _appModel.CameraSetChanged += OnCameraSetChanged;
        }

        protected override void UnsubscribeFromEvents()
        {
            _appModel.CameraSetChanged -= OnCameraSetChanged;
        }

        /// <summary>
        /// The new grid view model is created and initialized before the old one is disposed. If
        /// the set has no tab yet, the selection becomes null until the next RefreshCameraSetTabs.
        /// </summary>
        void OnCameraSetChanged(object sender, GridCameraSetModel e)
        {
            var oldCameraSetVM = CurrentCameraSet;
            CurrentCameraSet = _cameraSetViewModelFactory(e);
            CurrentCameraSet.Initialize();
            oldCameraSetVM?.Dispose();

            _suppressTabSelectionHandling = true;
            try
            {
                SelectedCameraSetTab = CameraSetTabs.FirstOrDefault(t => t.Id == e.Id);
            }
            finally
            {
                _suppressTabSelectionHandling = false;
            }
        }

        public override void OnDispose()
        {
            CurrentCameraSet?.Dispose();
            base.OnDispose();
        }

        public delegate LiveCameraPageViewModel Factory();
    }
}
