/*
 * Holds the editor state for one camera's zone polygons: the finished polygons of the working
 * zone, the points of the polygon being drawn, the zone's name, and whether the zone list or the
 * drawing surface is shown. Commands turn the working shape into a CameraZone and write it through
 * the camera list provider. They then call ConfigUpdated on the live camera model and raise a
 * change for Zones so bindings re-read it. Code that changes Points or CurrentPoints from outside
 * should call NotifyShapesChanged so Save re-checks whether it can run. Removing a zone takes two
 * steps: RemoveZone only stages it, and ConfirmRemove deletes it.
 */
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Configuration;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class PolygonEditViewModel : ViewModelBase
{
    private readonly LiveCameraModel _liveCameraModel;
    private readonly CameraListProvider _cameraListProvider;

    // Working points for the zone being drawn.
    // The committed Points list holds the finished polygons of the zone.
    public readonly List<Point> CurrentPoints = new();
    /// <summary>
    /// Each inner list is one closed polygon, and Save needs at least one of them.
    /// </summary>
    public readonly List<List<Point>> Points = new();

    /// <summary>
    /// Changing the name re-checks Save, because CanSave rejects an empty or whitespace name.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string CurrentZoneName { get; set; } = string.Empty;

    // The zone being edited; null means the working shape is a new zone.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditModeTitle))]
    [NotifyPropertyChangedFor(nameof(ContextHint))]
    public partial Guid? EditingZoneId { get; set; }

    public string EditModeTitle => EditingZoneId == null ? "New zone" : "Edit zone";

    public string ContextHint => IsEditingList
        ? "Add a new zone with + · on each zone use ✎ to edit or ✕ to remove"
        : EditingZoneId == null
            ? "Click to add points · double-click or click the first point to finish · Backspace to undo"
            : "Drag a point to move · drag inside to move the zone · right-click a point to delete";

    /// <summary>
    /// Each read returns a new copied list, so bindings only refresh when a change for Zones is
    /// raised, which the commands do after every add, update or remove.
    /// </summary>
    public IReadOnlyList<CameraZone> Zones => _liveCameraModel.Zones.ToList();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfirmingRemove))]
    [NotifyPropertyChangedFor(nameof(RemovePromptText))]
    public partial CameraZone? ZonePendingRemoval { get; set; }

    public bool IsConfirmingRemove => ZonePendingRemoval != null;

    public string RemovePromptText => ZonePendingRemoval == null
        ? string.Empty
        : $"Remove zone “{ZonePendingRemoval.Name}”?";

    [ObservableProperty]
    public partial CameraZone? SelectedZone { get; set; }

    [ObservableProperty]
    public partial CameraZone? HoveredZone { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContextHint))]
    public partial bool IsEditingList { get; set; }

    [ObservableProperty]
    public partial bool ShowHelp { get; set; }

    [ObservableProperty]
    public partial bool ShowCurrentLabel { get; set; }

    [ObservableProperty]
    public partial double CurrentLabelLeft { get; set; }

    [ObservableProperty]
    public partial double CurrentLabelTop { get; set; }

    public event EventHandler? RedrawRequested;

    // Raised when the editor should close.
    public event EventHandler? CloseRequested;

    public delegate PolygonEditViewModel Factory(LiveCameraModel liveCameraModel);

    public PolygonEditViewModel(
        LiveCameraModel liveCameraModel,
        CameraListProvider cameraListProvider)
    {
        _liveCameraModel = liveCameraModel;
        _cameraListProvider = cameraListProvider;
        // Starts with the first existing zone selected (null if there is none) and a free default
        // name.
        SelectedZone = _liveCameraModel.Zones.FirstOrDefault();
        CurrentZoneName = NextZoneName();
    }

    public void StartEdit()
    {
        OnPropertyChanged(nameof(Zones));
        // Opens the zone list only when zones exist, so a camera with no zones goes straight to
        // drawing.
        IsEditingList = _liveCameraModel.Zones.Any();
    }

    public void NotifyShapesChanged()
    {
        SaveCommand.NotifyCanExecuteChanged();
    }

    private bool CanSave()
    {
        // Points still in CurrentPoints do not count, so a polygon must be finished before the
        // zone can be saved.
        return Points.Count > 0 && !string.IsNullOrWhiteSpace(CurrentZoneName);
    }

    private string NextZoneName()
    {
        // Names are compared without regard to case. For example, with "zone 1" and "Zone 3"
        // already used, n=1 is taken, n=2 is free, and the result is "Zone 2".
        var usedNames = _liveCameraModel.Zones.Select(z => z.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var n = 1;
        while (usedNames.Contains($"Zone {n}"))
        {
            n++;
        }

        return $"Zone {n}";
    }

    private void ResetDrawing()
    {
        Points.Clear();
        CurrentPoints.Clear();
        NotifyShapesChanged();
        RedrawRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        ResetDrawing();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Guards the case where the command runs without its CanExecute being checked first.
        if (Points.Count == 0)
        {
            return;
        }

        // An edited zone keeps its Id, so UpdateZone replaces it in place, while a new zone gets a
        // fresh Guid.
        var zoneId = EditingZoneId ?? Guid.NewGuid();
        var zone = new CameraZone
        {
            Id = zoneId,
            Name = CurrentZoneName,
            Points = Points.Select(p => p.Select(a => new ConfigPoint { X = a.X, Y = a.Y }).ToConfigList())
                           .ToConfigList()
        };

        if (EditingZoneId != null)
        {
            _cameraListProvider.UpdateZone(_liveCameraModel.CameraId, zone);
        }
        else
        {
            _cameraListProvider.AddZone(_liveCameraModel.CameraId, zone);
        }

        _liveCameraModel.ConfigUpdated();

        EditingZoneId = null;
        ResetDrawing();
        OnPropertyChanged(nameof(Zones));
        // Falls back to the zone built here if the re-read list has no entry with this Id.
        SelectedZone = _liveCameraModel.Zones.FirstOrDefault(z => z.Id == zoneId) ?? zone;
        IsEditingList = true;
    }

    [RelayCommand]
    private void NewZone()
    {
        ResetDrawing();
        EditingZoneId = null;
        CurrentZoneName = NextZoneName();
        SelectedZone = null;
        IsEditingList = false;
    }

    [RelayCommand]
    private void EditZone(CameraZone? zone)
    {
        if (zone == null)
        {
            return;
        }

        // Loading a zone throws away any unsaved drawing, including a half-drawn polygon.
        Points.Clear();
        CurrentPoints.Clear();
        foreach (var p in zone.Points)
        {
            Points.Add(p.Select(a => new Point(a.X, a.Y)).ToList());
        }

        EditingZoneId = zone.Id;
        CurrentZoneName = zone.Name;
        SelectedZone = zone;
        // Clears the hover highlight, which the list view uses but the drawing view does not.
        HoveredZone = null;
        IsEditingList = false;
        NotifyShapesChanged();
        RedrawRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void RemoveZone(CameraZone? zone)
    {
        if (zone == null)
        {
            return;
        }

        ZonePendingRemoval = zone;
    }

    [RelayCommand]
    private void CancelRemove()
    {
        ZonePendingRemoval = null;
    }

    [RelayCommand]
    private void ConfirmRemove()
    {
        // Reads and clears first, so the prompt closes even when nothing was staged.
        var zone = ZonePendingRemoval;
        ZonePendingRemoval = null;
        if (zone == null)
        {
            return;
        }

        _cameraListProvider.RemoveZone(_liveCameraModel.CameraId, zone.Id);
        _liveCameraModel.ConfigUpdated();

        // If the removed zone is the one being edited, its working shape is dropped so a later
        // Save cannot bring it back through UpdateZone.
        if (EditingZoneId == zone.Id)
        {
            EditingZoneId = null;
            ResetDrawing();
        }

        if (HoveredZone?.Id == zone.Id)
        {
            HoveredZone = null;
        }

        OnPropertyChanged(nameof(Zones));
        SelectedZone = _liveCameraModel.Zones.FirstOrDefault();
        // When no zones are left, the editor switches to drawing a new zone with a fresh default
        // name.
        if (SelectedZone == null)
        {
            EditingZoneId = null;
            CurrentZoneName = NextZoneName();
            IsEditingList = false;
        }
    }

    [RelayCommand]
    private void DiscardEdit()
    {
        ResetDrawing();
        EditingZoneId = null;
        OnPropertyChanged(nameof(Zones));
        // Goes back to the list if zones remain, and otherwise starts a new zone, the same way
        // StartEdit chooses.
        if (_liveCameraModel.Zones.Any())
        {
            SelectedZone = _liveCameraModel.Zones.FirstOrDefault();
            IsEditingList = true;
        }
        else
        {
            CurrentZoneName = NextZoneName();
            SelectedZone = null;
            IsEditingList = false;
        }
    }

    [RelayCommand]
    private void ToggleHelp()
    {
        ShowHelp = !ShowHelp;
    }
}
