/*
 * Manages an edit session for a camera's detection rectangles through IRectangleEditor. It starts
 * from a copy of the camera model's DetectionAreas. Each add, update, remove or clear changes the
 * local collection, raises RedrawRequested so the view repaints, and passes the whole list to
 * CameraListProvider under the camera's id. ContextHint is derived from the count, so operations
 * that change the count raise its change notification themselves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Gui.Services;
using System;
using System.Collections.ObjectModel;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class DetectionAreaEditViewModel : ObservableObject, IRectangleEditor
{
    private readonly ILiveCameraModel _liveCameraModel;
    private readonly CameraListProvider _cameraListProvider;
    
    [ObservableProperty] private ObservableCollection<CameraRect> _rectangles = new();
    [ObservableProperty] private bool _showHelp;

    public delegate DetectionAreaEditViewModel Factory(LiveCameraModel liveCameraModel);

    public DetectionAreaEditViewModel(ILiveCameraModel liveCameraModel, CameraListProvider cameraListProvider)
    {
        _liveCameraModel = liveCameraModel;
        _cameraListProvider = cameraListProvider;
        // Assigns the backing field directly, so no property change is raised during construction.
        _rectangles = new ObservableCollection<CameraRect>(_liveCameraModel.DetectionAreas);
    }

    public bool DrawAsDetectionArea => true;
    
    /// <summary>
    /// For example, 0 areas shows the whole-frame message and 3 areas shows "3 areas - detection
    /// runs only in these.".
    /// </summary>
    public string ContextHint => Rectangles.Count switch
    {
        0 => "No areas - detection runs on the whole frame. Drag on the video to add one.",
        1 => "1 area - detection runs only here. Drag to add another.",
        _ => $"{Rectangles.Count} areas - detection runs only in these.",
    };

    [RelayCommand]
    private void ToggleHelp() => ShowHelp = !ShowHelp;

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? CloseRequested;

    public void AddRectangle(CameraRect rectangle)
    {
        Rectangles.Add(rectangle);
        OnPropertyChanged(nameof(ContextHint));
        RedrawRequested?.Invoke(this, new EventArgs());
        _cameraListProvider.UpdateDetectionAreas(_liveCameraModel.CameraId, Rectangles);
    }

    public void UpdateRectangle(int index, CameraRect newRect)
    {
        // An index outside the list changes nothing and skips the redraw, but the current list is
        // still passed to the provider.
        if (index >= 0 && index < Rectangles.Count)
        {
            // Replacing a rectangle keeps the count the same, so ContextHint needs no notification
            // here.
            Rectangles[index] = newRect;
            RedrawRequested?.Invoke(this, new EventArgs());
        }
        _cameraListProvider.UpdateDetectionAreas(_liveCameraModel.CameraId, Rectangles);
    }

    public void RemoveRectangle(int index)
    {
        if (index >= 0 && index < Rectangles.Count)
        {
            Rectangles.RemoveAt(index);
            OnPropertyChanged(nameof(ContextHint));
            RedrawRequested?.Invoke(this, new EventArgs());
        }
        _cameraListProvider.UpdateDetectionAreas(_liveCameraModel.CameraId, Rectangles);
    }

    public void Clear()
    {
        Rectangles.Clear();
        OnPropertyChanged(nameof(ContextHint));
        RedrawRequested?.Invoke(this, new EventArgs());
        _cameraListProvider.UpdateDetectionAreas(_liveCameraModel.CameraId, Rectangles);
    }

    /// <summary>
    /// Lets the view ask for a repaint without changing any rectangle.
    /// </summary>
    public void RequestRedraw()
    {
        RedrawRequested?.Invoke(this, new EventArgs());
    }

    public event EventHandler? RedrawRequested;
}
