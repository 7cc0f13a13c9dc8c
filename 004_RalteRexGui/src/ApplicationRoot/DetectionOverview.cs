/*
 * Builds a per-camera summary of object detection for display, with cameras sorted by name
 * ignoring case under the current culture. Each camera's detection layers are copied to an array
 * first, and each layer is then turned into display strings by Describe. A missing model or
 * statistic shows as "-", and an empty label filter shows as "all".
 */
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.Statistics;
using RalteRex.Gui.LiveCamera;

namespace RalteRex.Gui.ApplicationRoot;

public static class DetectionOverview
{
    public static IReadOnlyList<CameraDetectionInfo> Build(IEnumerable<LiveCameraModel> cameras)
    {
        var infos = new List<CameraDetectionInfo>();
        foreach (var camera in cameras.OrderBy(c => c.CameraName, StringComparer.CurrentCultureIgnoreCase))
        {
            IDetectionLayer[] layers;
            try
            {
                layers = camera.DetectionLayers.ToArray();
            }
            catch (InvalidOperationException)
            {
                // The layers collection can change while it is snapshotted on another thread.
                layers = Array.Empty<IDetectionLayer>();
            }

            // A camera whose layer snapshot failed still gets a row, with an empty layer list.
            infos.Add(new CameraDetectionInfo(camera.CameraName, camera.State.ToString(), layers.Select(Describe).ToList()));
        }

        return infos;
    }

    private static DetectionLayerInfo Describe(IDetectionLayer layer)
    {
        var model = layer.DetectionModel;
        // The "as" cast leaves this null when the statistic is not a DoubleStat, so the Inference
        // column falls back to "-".
        var inferenceDuration = layer.StatisticsProvider.Statistics.Get("inference_total_duration") as DoubleStat;
        // For example, a 250 ms interval gives "250 ms", an inference value of 12.345 gives "12.3
        // ms", and a confidence of 0.5 gives "0.50".
        return new DetectionLayerInfo(
            Name: model?.Name ?? layer.Name,
            Engine: layer.EngineName,
            State: layer.ObjectDetectionState.ToString(),
            IsPaused: layer.IsPaused,
            Interval: $"{layer.ObjectDetectionInterval.TotalMilliseconds:0} ms",
            Inference: inferenceDuration?.Value is { } inference ? $"{inference:0.0} ms" : "-",
            Confidence: $"{layer.Confidence:0.00}",
            InputSize: model is not null ? $"{model.InputSize.Width}x{model.InputSize.Height}" : "-",
            Labels: layer.LabelFilter is { Length: > 0 } labels ? string.Join(", ", labels) : "all");
    }
}
