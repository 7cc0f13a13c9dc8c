using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Services;
using RalteRex.Gui.Training.Datasets;
using NLog;

namespace RalteRex.Gui.Training.Inference;

/// <summary>
/// Suggests annotations with the app's existing detectors (docs/idea.md §2.4) — the same
/// DetectionModel/YOLO machinery the Cameras view uses, run over still images instead of
/// frames. Output is suggestions in the annotation model, nothing more.
/// </summary>
public sealed class AutoLabelService
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public const double DefaultConfidence = 0.35;

    private readonly StillImageDetector _detector;
    private readonly DetectionModelProvider _models;

    public AutoLabelService(StillImageDetector detector, DetectionModelProvider models, DatasetIntakeService intake)
    {
        _detector = detector;
        _models = models;
        // Registers this service as the intake's post-add hook, so every imported image passes
        // through OnImageAdded.
        intake.AfterAdd = OnImageAdded;
    }

    /// <summary>Selectable model names, exactly as Cameras offers them.</summary>
    public IEnumerable<string> AvailableModelNames() => _models.AvailableDetectionModels.Select(m => m.Name);

    public DetectionModel? FindModel(string? name) => name == null ? null :
        _models.AvailableDetectionModels.FirstOrDefault(m => m.Name == name);

    /// <summary>Adds are new evidence: a dataset with a suggestion model
    /// self-annotates what it just received. No default model, no work.</summary>
    private async Task OnImageAdded(Dataset dataset, DatasetImageDto image)
    {
        // Only untouched images are auto-labelled on add; anything already labelled or reviewed
        // keeps its annotations.
        if (image.State != ReviewState.Unlabelled) return;
        var model = FindModel(dataset.Data.DefaultAutoLabelModel);
        if (model == null) return;

        await LabelOneAsync(dataset, image, model, DefaultConfidence, CancellationToken.None);
    }

    /// <summary>Runs the model over every image not already reviewed, writing results
    /// as the proposed layer. Returns (images labelled, boxes produced).</summary>
    public async Task<(int Images, int Boxes)> LabelAsync(
        Dataset dataset, IReadOnlyList<DatasetImageDto> images, DetectionModel model,
        double confidence, IProgress<double>? progress, CancellationToken token)
    {
        int labelled = 0;
        int boxes = 0;

        try
        {
            // Reviewed images are skipped, but Labelled ones are re-run and their annotations
            // replaced.
            var todo = images.Where(i => i.State != ReviewState.Reviewed).ToList();
            for (int i = 0; i < todo.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var count = await LabelOneAsync(dataset, todo[i], model, confidence, token);
                // A -1 from a failed inference is not counted, yet progress still advances so the
                // bar reaches 1.0.
                if (count >= 0)
                {
                    labelled++;
                    boxes += count;
                }

                // Fraction of the filtered list, e.g. the 3rd of 4 images reports 0.75.
                progress?.Report((double)(i + 1) / todo.Count);
            }
        }
        finally
        {
            // The model is freed even on cancellation or error, so a batch never leaves VRAM held.
            _detector.Release();
        }

        return (labelled, boxes);
    }

    /// <summary>One image through the detector. -1 when inference failed (e.g. VRAM);
    /// 0+ for the annotations written.</summary>
    private async Task<int> LabelOneAsync(
        Dataset dataset, DatasetImageDto image, DetectionModel model, double confidence, CancellationToken token)
    {
        var predictions = await _detector.DetectAsync(model, dataset.ImagePath(image), confidence, token);
        if (predictions == null)
        {
            _logger.Warn("Auto-label: no result for {0}", image.FileName);
            return -1;
        }

        var annotations = new List<AnnotationDto>();
        foreach (var prediction in predictions)
        {
            var cls = dataset.MapLabel(model.Name, prediction.Label);
            // Predictions whose label has no dataset class mapping are dropped.
            if (cls == null) continue;

            // Coordinates are clamped to the normalized 0..1 image, e.g. X=-0.1, Right=0.3 becomes
            // X=0, Width=0.3.
            var x = Math.Clamp(prediction.Rect.X, 0f, 1f);
            var y = Math.Clamp(prediction.Rect.Y, 0f, 1f);
            var right = Math.Clamp(prediction.Rect.Right, 0f, 1f);
            var bottom = Math.Clamp(prediction.Rect.Bottom, 0f, 1f);
            var width = right - x;
            var height = bottom - y;
            // Boxes lying wholly outside the image collapse to zero size after clamping and are
            // discarded.
            if (width <= 0 || height <= 0) continue;

            annotations.Add(new AnnotationDto
            {
                ClassId = cls.Id,
                X = x, Y = y, Width = width, Height = height,
                Confidence = prediction.Confidence,
            });
        }

        // With no usable boxes the image returns to Unlabelled rather than being marked Labelled
        // with nothing.
        dataset.SetAnnotations(image.Id, annotations, annotations.Count > 0 ? ReviewState.Labelled : ReviewState.Unlabelled);
        return annotations.Count;
    }
}
