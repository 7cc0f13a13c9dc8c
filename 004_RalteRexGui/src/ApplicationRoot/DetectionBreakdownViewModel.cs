/*
 * Summarises the detection setup of the currently active cameras. Refresh asks DetectionOverview
 * to build per-camera info from CameraRepository.ActiveCameras. It swaps in the new Cameras list
 * only when the content differs, then recomputes a one-line Summary of counts. The constructor
 * calls Refresh, so data is present from the start.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Gui.Services;

namespace RalteRex.Gui.ApplicationRoot;

/// <summary>
/// Backs <see cref="DetectionBreakdownWindow"/>: a flat, collapsible list of every running camera and
/// its detection layers, refreshed on demand and grouped by camera.
/// </summary>
public sealed partial class DetectionBreakdownViewModel : ObservableObject
{
    private readonly CameraRepository _cameraRepository;

    /// <summary>
    /// Source-generated observable property. It starts empty, so bindings never see null.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CameraDetectionInfo> _cameras = [];
    [ObservableProperty] private string _summary = string.Empty;

    public DetectionBreakdownViewModel(CameraRepository cameraRepository)
    {
        _cameraRepository = cameraRepository;
        Refresh();
    }

    public void Refresh()
    {
        var info = DetectionOverview.Build(_cameraRepository.ActiveCameras);

        // Reassigning only on a content change avoids raising PropertyChanged and rebinding the
        // list when a refresh finds nothing new.
        if (!info.SequenceEqual(Cameras, CameraInfoComparer.Instance))
            Cameras = info;

        // Example: two cameras, with three layers between them, two layers sharing a model and one
        // paused, give "2 cameras running · 3 detection layers · 2 distinct models · 1 paused".
        var layers = info.SelectMany(c => c.Layers).ToList();
        var distinctModels = layers.Select(l => l.Model).Distinct().Count();
        Summary = $"{info.Count} camera{(info.Count == 1 ? "" : "s")} running · " +
                  $"{layers.Count} detection layer{(layers.Count == 1 ? "" : "s")} · " +
                  $"{distinctModels} distinct model{(distinctModels == 1 ? "" : "s")} · " +
                  $"{layers.Count(l => l.IsPaused)} paused";
    }

    private sealed class CameraInfoComparer : IEqualityComparer<CameraDetectionInfo>
    {
        public static readonly CameraInfoComparer Instance = new();
        /// <summary>
        /// Two null entries compare as unequal here. Layer lists compare element by element using
        /// the record value equality of DetectionLayerInfo.
        /// </summary>
        public bool Equals(CameraDetectionInfo? x, CameraDetectionInfo? y)
            => x != null && y != null && x.CameraName == y.CameraName && x.State == y.State && x.Layers.SequenceEqual(y.Layers);
        /// <summary>
        /// Hashing on the name alone stays consistent with Equals, because equal entries always
        /// share a name.
        /// </summary>
        public int GetHashCode(CameraDetectionInfo obj) => obj.CameraName.GetHashCode();
    }
}

/// <summary>
/// Record value equality over all nine fields is what lets the comparer detect any change to a
/// layer.
/// </summary>
public record DetectionLayerInfo(
    string Model, string Engine, string State, bool IsPaused,
    string Interval, string Inference, string Confidence, string InputSize, string Labels);

public record CameraDetectionInfo(string CameraName, string State, IReadOnlyList<DetectionLayerInfo> Layers)
{
    /// <summary>Pre-formatted collapsible header text for the camera section.</summary>
    public string Header => $"{CameraName}  ·  {State}  ·  {Layers.Count} layer{(Layers.Count == 1 ? "" : "s")}";
}
