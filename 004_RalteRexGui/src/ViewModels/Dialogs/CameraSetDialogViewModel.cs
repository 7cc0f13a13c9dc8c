/*
 * Backs a dialog for naming a camera set and choosing its grid layout, either a preset or a custom
 * uniform grid sized by Rows and Cols. Any edit to Rows or Cols rebuilds the custom option's
 * layout. Save either shows a validation message or closes the dialog host with a
 * CameraSetDialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Controls.DialogHost;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.Configuration;

namespace RalteRex.Gui.ViewModels.Dialogs;

internal partial class GridLayoutOption : ObservableObject {
    [ObservableProperty]
    public partial GridLayout Layout { get; set; }

    public GridLayoutOption(GridLayout layout) {
        Layout = layout;
    }
}

internal partial class CameraSetDialogViewModel : ViewModelBase {
    private const int MaxRowsCols = 10;
    public string SaveButtonText { get; internal set; } = "Save";
    public required string Title { get; internal set; }
    public IReadOnlyList<GridLayoutOption> LayoutOptions { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomGrid))]
    public partial GridLayoutOption SelectedLayout { get; set; }

    public bool IsCustomGrid => SelectedLayout == CustomLayout;
    private GridLayoutOption CustomLayout { get; }

    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int Rows { get; set; }

    [ObservableProperty]
    public partial int Cols { get; set; }

    [ObservableProperty]
    public partial string ValidationMessage { get; set; } = string.Empty;

    /// <summary>
    /// Keeps the custom preview within 1 to MaxRowsCols; for example, Rows 0 and Cols 12 give a 1
    /// by 10 grid.
    /// </summary>
    private int ClampedRows => Math.Clamp(Rows, 1, MaxRowsCols);
    private int ClampedCols => Math.Clamp(Cols, 1, MaxRowsCols);

    public CameraSetDialogViewModel(string initialLayoutId,
        int initialRows,
        int initialCols) {
        Rows = initialRows;
        Cols = initialCols;
        CustomLayout = new GridLayoutOption(GridLayouts.Uniform(ClampedRows, ClampedCols));
        List<GridLayoutOption> layoutOptions = [CustomLayout];
        layoutOptions.AddRange(GridLayouts.Presets.Select(p => new GridLayoutOption(p)));
        LayoutOptions = [.. layoutOptions];
        // Picks the option whose non-null Id equals initialLayoutId; an unknown or null id falls
        // back to the custom grid.
        SelectedLayout = LayoutOptions.FirstOrDefault(o => o.Layout.Id != null && o.Layout.Id == initialLayoutId)
                         ?? CustomLayout;
    }

    private void RefreshCustomLayout() {
        // The constructor assigns Rows and Cols before CustomLayout exists, and their change hooks
        // land here, so this check skips the rebuild during construction.
        if (CustomLayout != null)
            CustomLayout.Layout = GridLayouts.Uniform(ClampedRows, ClampedCols);
    }

    /// <summary>
    /// Checks the raw Rows and Cols rather than the clamped values, and only for the custom grid,
    /// so Cols 12 fails even though the preview shows 10.
    /// </summary>
    private bool IsValid =>
        !string.IsNullOrWhiteSpace(Name) && (!IsCustomGrid || Rows is > 0 and <= MaxRowsCols && Cols is > 0
            and <= MaxRowsCols);

    [RelayCommand]
    private void Save() {
        if (!IsValid) {
            ValidationMessage = $"Name is required and rows/columns must be between 1 and {MaxRowsCols}.";
            return;
        }

        DialogHost.Close("EditCamerasDialogHost",
            new CameraSetDialogResult(Name, SelectedLayout.Layout));
    }

    [RelayCommand]
    private void Cancel() {
        DialogHost.Close("EditCamerasDialogHost");
    }

    partial void OnRowsChanged(int value) {
        RefreshCustomLayout();
    }

    partial void OnColsChanged(int value) {
        RefreshCustomLayout();
    }
}
