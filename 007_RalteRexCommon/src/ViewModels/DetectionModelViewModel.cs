using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Models.ObjectDetection;

namespace RalteRex.Common.ViewModels;

/// <summary>
/// A detection model as a list entry; a null model is the "no detection" entry.
/// </summary>
public partial class DetectionModelViewModel(DetectionModel? model) : ObservableObject
{
    public DetectionModel? Model { get; } = model;

    public string DisplayName => Model?.Name ?? "None";

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
