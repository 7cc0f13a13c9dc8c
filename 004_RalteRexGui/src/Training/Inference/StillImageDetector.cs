/*
 * Runs one YOLO model at a time over still image files and keeps it loaded between calls, swapping
 * it only when a different ONNX path is asked for. Loading, detecting and releasing all take a
 * one-slot semaphore, so they run one after another, and the private Core methods expect that
 * semaphore to be held already. DetectAsync loads the model if needed, sets the threshold, then
 * reads the image and predicts on the thread pool. It returns null when the image cannot be read
 * or inference gives no result. Release disposes the model and clears the cached path, so the next
 * call loads it again.
 */
using RalteRex.Common.Configuration;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.YOLO;
using NLog;

namespace RalteRex.Gui.Training.Inference;

/// <summary>
/// Owns one suggestion model for auto-labelling: loaded once per dataset on first use
/// (VRAM — never one per thumbnail), reused for a whole queue, released when the
/// dataset is left.
/// </summary>
public sealed class StillImageDetector : IDisposable
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// A single region covering the whole image in 0–1 coordinates, handed to Predict for every
    /// file.
    /// </summary>
    private static readonly IReadOnlyList<CameraRect> FullFrame =
        [new CameraRect { X = 0, Y = 0, Width = 1, Height = 1 }];

    private readonly ConfigService _configService;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Yolo? _yolo;
    private string? _loadedOnnx;

    public StillImageDetector(ConfigService configService)
    {
        _configService = configService;
    }

    public async Task LoadAsync(DetectionModel model, IProgress<int>? progress, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            await LoadCoreAsync(model, progress, token);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task LoadCoreAsync(DetectionModel model, IProgress<int>? progress, CancellationToken token)
    {
        // The same ONNX path is already loaded, so it is reused and a queue of images pays the
        // load cost only once.
        if (_yolo != null && _loadedOnnx == model.OnnxPath)
        {
            return;
        }

        // The previous model is disposed before the new one is created, so two models are never
        // held at once.
        ReleaseCore();

        var yolo = new Yolo();
        try
        {
            await yolo.Load(model, new Progress<YoloProgress>(p => progress?.Report(p.ProgressPercent)), token);
        }
        catch
        {
            yolo.Dispose();
            throw;
        }

        _yolo = yolo;
        _loadedOnnx = model.OnnxPath;
    }

    /// <summary>One image. Null when inference fails (logged — missing provider, VRAM).</summary>
    public async Task<IReadOnlyList<Prediction>?> DetectAsync(
        DetectionModel model, string imagePath, double confidence, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            await LoadCoreAsync(model, null, token);
            // LoadCoreAsync either set _yolo or threw, so it is non-null here.
            var yolo = _yolo!;
            // The threshold lives on the shared instance, and the gate stops another caller
            // changing it while a prediction runs.
            yolo.ConfidenceThreshold = (float)confidence;

            return await Task.Run(() =>
            {
                using var frame = StillImageFrame.Load(imagePath);
                // An unreadable image gives the same null as a failed inference.
                if (frame == null)
                {
                    return null;
                }

                var config = _configService.Config;
                var settings = new DetectionSettings(
                    config.DetectionResizeMode,
                    config.DetectionChannelOrder == DetectionChannelOrder.Bgr);

                var result = yolo.Predict(frame, FullFrame, new YoloStats(), settings);
                if (result == null)
                {
                    // A null result with no recorded error is returned without logging.
                    var error = yolo.LastInferenceError;
                    if (error != null) _logger.Warn("Still-image inference failed: {0}", error);
                }

                return result?.Predictions;
            }, token);
        }
        finally
        {
            _gate.Release();
        }
    }

    public bool IsLoaded(DetectionModel model) => _yolo != null && _loadedOnnx == model.OnnxPath;

    public void Release()
    {
        // This is a blocking wait, so the calling thread stalls until any running load or
        // detection finishes.
        _gate.Wait();
        try
        {
            ReleaseCore();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ReleaseCore()
    {
        _yolo?.Dispose();
        _yolo = null;
        _loadedOnnx = null;
    }

    public void Dispose() => Release();
}
