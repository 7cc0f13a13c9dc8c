using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using RalteRex.Common.Helpers;
using RalteRex.Common.Models.ObjectDetection;
using NLog;

namespace RalteRex.Common.Services;

/// <summary>
/// The installed detection models: every &lt;models&gt;/&lt;folder&gt;/*.onnx, its input size read
/// from the file and its class labels from "labels.txt" beside it (one label per line).
/// </summary>
public class DetectionModelProvider
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private const string LabelsFileName = "labels.txt";
    private const string TrainingFileName = "training.json";

    private string? _modelsPath;

    public IReadOnlyList<DetectionModel> AvailableDetectionModels { get; private set; } = [];

    /// <summary>The model a new trigger starts with: the first in name order, or null when none is installed.</summary>
    public DetectionModel? DefaultModel => AvailableDetectionModels.FirstOrDefault();

    /// <summary>Raised after every Refresh, possibly off the UI thread.</summary>
    public event EventHandler? ModelsChanged;

    public void Initialize(string modelsPath)
    {
        _modelsPath = modelsPath;
        Refresh();
    }

    /// <summary>
    /// Rescans the models folder. The list is replaced as a whole, so readers never see it half
    /// built.
    /// </summary>
    public void Refresh()
    {
        var models = new List<DetectionModel>();
        if (_modelsPath != null && Directory.Exists(_modelsPath))
        {
            foreach (var folder in Directory.GetDirectories(_modelsPath))
            {
                foreach (var onnxPath in Directory.GetFiles(folder, "*.onnx"))
                {
                    try
                    {
                        models.Add(ReadModel(onnxPath));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Skipping detection model {0}: {1}", onnxPath, ex.Message);
                    }
                }
            }
        }

        AvailableDetectionModels = models.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _logger.Info("{0} detection model(s) found in {1}", models.Count, _modelsPath);
        ModelsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A model counts as trained here when its folder holds the training run's record.</summary>
    public static bool IsTrainedHere(DetectionModel model)
    {
        var folder = Path.GetDirectoryName(model.OnnxPath);
        return folder != null && File.Exists(Path.Combine(folder, TrainingFileName));
    }

    /// <summary>
    /// The id is the path below the models folder (e.g. "CarsV2/model.onnx"), which stays the same
    /// across restarts and is what trigger configs store; the name is the folder's.
    /// </summary>
    private DetectionModel ReadModel(string onnxPath)
    {
        var folder = Path.GetDirectoryName(onnxPath)!;
        var labelsPath = Path.Combine(folder, LabelsFileName);
        var labels = File.Exists(labelsPath)
            ? File.ReadAllLines(labelsPath).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray()
            : [];

        return new DetectionModel
        {
            Id = Path.GetRelativePath(_modelsPath!, onnxPath).Replace('\\', '/'),
            Name = Path.GetFileName(folder),
            OnnxPath = onnxPath,
            InputSize = OnnxModelInspector.ReadInputSize(onnxPath) ?? Size.Empty,
            Labels = labels,
        };
    }
}
