/*
 * Builds and maintains the statistics panel for a selected camera, with one group per statistics
 * provider: the camera itself and each detection layer. The constructor fills groups from the
 * current snapshots and subscribes to each layer's StatisticsChanged. SubscribeToEvents adds
 * camera-level and layer add/remove handlers. Change handlers post their work to the Avalonia UI
 * thread before touching the observable collections. Groups are matched to providers by reference,
 * so each provider maps to at most one group.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.Statistics;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class CameraStatisticsViewModel : ViewModelBase
{
    private readonly CameraSelectedViewModel _liveCameraViewModel;
    public ObservableCollection<CameraStatisticsGroupViewModel> StatGroups { get; } = new();
    
    public CameraStatisticsViewModel(CameraSelectedViewModel liveCameraViewModel)
    {
        _liveCameraViewModel = liveCameraViewModel;
    
        var cameraModel = _liveCameraViewModel.CameraModel;

        DisplayStats(cameraModel.StatisticsProvider, "Camera");
        foreach (var detectionLayer in cameraModel.DetectionLayers)
        {
            detectionLayer.StatisticsProvider.StatisticsChanged += OnLayerStatisticsChanged;
            DisplayStats(detectionLayer.StatisticsProvider, $"TensorRT: {detectionLayer.Name}");
        }
    }

    private void OnCameraStatisticsChanged(object? sender, StatsCollection e)
    {
        var provider = (StatisticsProviderBase)sender!;
        // The provider comes from the sender and is captured, so the posted work refreshes that
        // provider's group.
        Dispatcher.UIThread.Post(() => DisplayStats(provider, "Camera"));
    }
    
    private void OnLayerStatisticsChanged(object? sender, StatsCollection e)
    {
        var provider = (StatisticsProviderBase)sender!;
        // The name argument is used only when a group is first created. For an existing group it
        // is ignored, so the empty string here just refreshes the group.
        Dispatcher.UIThread.Post(() => DisplayStats(provider, ""));
    }

    private void DisplayStats(StatisticsProviderBase statisticsProvider, string name)
    {
        // If no group matches this provider, the name given here becomes the group's caption for
        // its whole lifetime.
        var group = StatGroups.FirstOrDefault(g => g.StatisticsProvider == statisticsProvider);
        if (group == null)
        {
            group = new CameraStatisticsGroupViewModel(statisticsProvider, name);
            StatGroups.Add(group);
        }
        // Reads the provider's current Statistics rather than the event payload, so the snapshot
        // shown is the one available when the posted work runs.
        group.DisplayStats(statisticsProvider.Statistics);
    }
    
    [RelayCommand]
    public void Close()
    {
        _liveCameraViewModel.CloseStatistics();
    }

    private void CameraModelDetectionLayerAdded(object? sender, IDetectionLayer detectionLayer)
    {
        // Attaches the change handler so later updates for this layer flow through
        // OnLayerStatisticsChanged, then posts an initial display that creates the layer's group.
        detectionLayer.StatisticsProvider.StatisticsChanged += OnLayerStatisticsChanged;
        Dispatcher.UIThread.Post(() => DisplayStats(detectionLayer.StatisticsProvider, $"TensorRT: {detectionLayer.Name}"));
    }

    private void CameraModelDetectionLayerRemoved(object? sender, IDetectionLayer detectionLayer)
    {
        detectionLayer.StatisticsProvider.StatisticsChanged -= OnLayerStatisticsChanged;
        // Removal runs on the UI thread, like every other change to StatGroups. If the group is
        // not found, nothing happens.
        Dispatcher.UIThread.Post(() =>
        {
            var group = StatGroups.FirstOrDefault(g => g.StatisticsProvider == detectionLayer.StatisticsProvider);
            if (group != null)
            {
                StatGroups.Remove(group);
            }
        });
    }
    
    protected override void SubscribeToEvents()
    {
        _liveCameraViewModel.CameraModel.DetectionLayerAdded += CameraModelDetectionLayerAdded;
        _liveCameraViewModel.CameraModel.DetectionLayerRemoved += CameraModelDetectionLayerRemoved;
        _liveCameraViewModel.CameraModel.StatisticsProvider.StatisticsChanged += OnCameraStatisticsChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        _liveCameraViewModel.CameraModel.DetectionLayerAdded -= CameraModelDetectionLayerAdded;
        _liveCameraViewModel.CameraModel.DetectionLayerRemoved -= CameraModelDetectionLayerRemoved;
        _liveCameraViewModel.CameraModel.StatisticsProvider.StatisticsChanged -= OnCameraStatisticsChanged;
    }
    
    /// <summary>
    /// Detaches the layer handlers attached in the constructor or on layer add, for the layers
    /// still present in the camera model.
    /// </summary>
    public override void OnDispose()
    {
        foreach (var detectionLayer in _liveCameraViewModel.CameraModel.DetectionLayers)
        {
            detectionLayer.StatisticsProvider.StatisticsChanged -= OnLayerStatisticsChanged;
        }
    }
}
