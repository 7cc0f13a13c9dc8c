/*
 * Lists an entry built from null first, followed by one entry per model the provider offers.
 * SelectModel marks the chosen entry and clears the mark on every other one. It then records that
 * entry's model as SelectedModel and passes it to the optional callback given at construction.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Mvvm;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Services;
using RalteRex.Common.ViewModels;

namespace RalteRex.Gui.ViewModels;

public partial class ModelSelectionViewModel : ViewModelBase {
    public delegate ModelSelectionViewModel Factory(Action<DetectionModel>? onSelectedModelChanged, int cameraIndex);

    private readonly Action<DetectionModel>? _onSelectedModelChanged;
    /// <summary>
    /// Built from null and placed first in the list as the entry for turning detection off.
    /// </summary>
    private readonly DetectionModelViewModel _detectionDisabledItem = new(null);
    private DetectionModelViewModel? _selectedViewModel;

    public ModelSelectionViewModel(DetectionModelProvider detectionModelProvider,
        Action<DetectionModel>? onSelectedModelChanged) {
        DetectionViewModels = [_detectionDisabledItem];
        foreach (var detectionModel in detectionModelProvider.AvailableDetectionModels)
            DetectionViewModels.Add(new DetectionModelViewModel(detectionModel));

        _onSelectedModelChanged = onSelectedModelChanged;
    }

    public ObservableCollection<DetectionModelViewModel> DetectionViewModels { get; }

    public DetectionModel? SelectedModel { get; private set; }

    [RelayCommand]
    public void SelectModel(DetectionModelViewModel selected) {
        // A null command parameter is ignored, leaving the current selection, SelectedModel and
        // callback untouched.
        if (selected == null)
            return;

        _selectedViewModel = selected;

        foreach (var viewModel in DetectionViewModels)
            if (viewModel != _selectedViewModel && viewModel.IsSelected)
                viewModel.IsSelected = false;

        _selectedViewModel.IsSelected = true;
        SelectedModel = _selectedViewModel.Model;

        _onSelectedModelChanged?.Invoke(SelectedModel);
    }
}
