/*
 * Shared base for camera view models. It tracks fullscreen and bottom-panel visibility and gives
 * derived models overridable hooks for polygon drawing, area editing and playback graph text.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class CameraViewModelBase : ViewModelBase
{
    [ObservableProperty]
    private bool _isFullscreen;

    [ObservableProperty]
    private bool _isBottomPanelVisibleMouseOverTrigger;

    [ObservableProperty]
    private bool _isBottomPanelVisible;

    public event EventHandler<bool>? FullscreenToggleRequested;

    [RelayCommand]
    protected void ToggleFullscreen()
    {
        // Flips the flag before raising the event, so subscribers receive the new state, for
        // example true when entering fullscreen.
        IsFullscreen = !IsFullscreen;
        FullscreenToggleRequested?.Invoke(this, IsFullscreen);
    }

    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Recomputes IsBottomPanelVisible whenever the mouse-over trigger changes. Derived classes
        // can override UpdateBottomPanelVisible to combine further conditions.
        if (e.PropertyName == nameof(IsBottomPanelVisibleMouseOverTrigger))
        {
            UpdateBottomPanelVisible();
        }

        base.OnPropertyChanged(e);
    }

    protected virtual void UpdateBottomPanelVisible()
    {
        IsBottomPanelVisible = IsBottomPanelVisibleMouseOverTrigger;
    }

    public virtual void OnDrawPolygon() { }
    public virtual void OnEditDetectionAreas() { }
    public virtual string? GetPlaybackGraph() => null;
}
