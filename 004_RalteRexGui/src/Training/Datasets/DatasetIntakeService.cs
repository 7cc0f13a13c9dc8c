using System.Collections.Generic;
using System.IO;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using RalteRex.Common.Models;
using RalteRex.Gui.Events;
using RalteRex.Gui.LiveCamera;
using NLog;

namespace RalteRex.Gui.Training.Datasets;

/// <summary>
/// The way frames reach a dataset. File drops, clipboard, camera grabs and detection events all go
/// through this service. That way duplicate refusal, label mapping, progress and the completion event
/// behave the same wherever the frame came from.
/// </summary>
public sealed class DatasetIntakeService
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".webp"];

    /// <summary>
    /// Where event-frame annotations come from in a class map. Kept as a constant so the importer and
    /// the mapping dialog agree on the key.
    /// </summary>
    public const string EventSidecarSource = "(event detections)";

    private readonly DatasetRepository _repository;

    public DatasetIntakeService(DatasetRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Called after every frame that a service has actually added, so a live model can pre-label it.
    /// Runs off the UI thread and inside the intake call — the caller awaits until labelling is done.
    /// </summary>
    public System.Func<Dataset, DatasetImageDto, Task>? AfterAdd { get; set; }

    public string? LastUsedDatasetId { get; private set; }

    /// <summary>Raised once per batch, after it has been saved. Carries the destination dataset.</summary>
    public event System.EventHandler<(Dataset Dataset, IntakeSummary Summary)>? Completed;

    public async Task<IntakeSummary> AddPathsAsync(
        Dataset dataset,
        IEnumerable<string> paths,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        // Folders are expanded up front so progress has a fixed total; a folder that vanished or a
        // non-image path adds nothing.
        var files = paths.SelectMany(Expand).ToList();

        var summary = await Task.Run(async () =>
        {
            var s = IntakeSummary.Empty;
            // Cancellation stops between files; whatever was added so far is still summarised and
            // raises Completed.
            for (var i = 0; i < files.Count && !token.IsCancellationRequested; i++)
            {
                var result = _repository.AddImageFile(dataset, files[i]);
                s = s.Plus(result);
                await RunAfterAdd(dataset, result);
                // Reported from the worker thread, so a Progress<T> made on the UI thread marshals
                // it back.
                progress?.Report((i + 1) / (double)files.Count);
            }
            return s;
        }, token);

        return Finish(dataset, summary);
    }

    /// <summary>
    /// Clipboard may hold files (a copy from Explorer) or a raw bitmap — take whichever is there.
    /// </summary>
    public async Task<IntakeSummary> AddFromClipboardAsync(Dataset dataset, IClipboard clipboard)
    {
        var files = await clipboard.TryGetFilesAsync();
        // Items without a local path, such as virtual files, are dropped; if none remain, the
        // bitmap is tried.
        var paths = files?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList() ?? [];
        if (paths.Count > 0)
        {
            return await AddPathsAsync(dataset, paths);
        }

        using var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null) return Finish(dataset, IntakeSummary.Empty);

        using var stream = new MemoryStream();
        // The bitmap is re-encoded, so pasting the same picture twice is caught only if the
        // encoder gives identical bytes.
        bitmap.Save(stream);
        var bytes = stream.ToArray();

        var summary = await Task.Run(async () =>
        {
            var result = _repository.AddImage(dataset, bytes,
                new ImageSourceDto { Kind = "clipboard", CapturedAt = System.DateTime.Now });
            await RunAfterAdd(dataset, result);
            return IntakeSummary.Empty.Plus(result);
        });
        return Finish(dataset, summary);
    }

    /// <summary>
    /// One frame from a camera's own stream, grabbed with a ten-second limit. A frame that cannot be
    /// grabbed counts as invalid. The dataset it went into is remembered as the last one used.
    /// </summary>
    public async Task<IntakeSummary> AddCameraFrameAsync(Dataset dataset, ILiveCameraModel camera)
    {
        var frame = await PhotoCapture.GrabFrameAsync(camera, false, null, System.TimeSpan.FromSeconds(10));
        // A grab that fails or times out counts as one invalid frame and still raises Completed.
        if (frame is null) return Finish(dataset, IntakeSummary.Empty with { Invalid = 1 });

        using (frame)
        {
            var source = new ImageSourceDto
            {
                Kind = "camera",
                CameraId = camera.CameraId,
                CameraName = camera.CameraName,
                CapturedAt = System.DateTime.Now,
            };

            var summary = await Task.Run(async () =>
            {
                var result = AddFrame(dataset, frame, source);
                await RunAfterAdd(dataset, result);
                return IntakeSummary.Empty.Plus(result);
            });

            // Set only after the frame went through, so a failed grab leaves the previous choice
            // in place.
            LastUsedDatasetId = dataset.Id;
            return Finish(dataset, summary);
        }
    }

    /// <summary>
    /// A window's frame from a detection event.
    ///
    /// The frame is encoded like every other RGBA frame. The round's predictions for its position are
    /// mapped to the dataset's classes through the import class map. A prediction of a class the map
    /// routes nowhere is simply not kept. With predictions the frame is stored as reviewed. Without any,
    /// it is stored unlabelled and handed to <see cref="AfterAdd"/> so a live model can pre-label it.
    /// </summary>
    public async Task<IntakeSummary> AddEventFrameAsync(
        Dataset dataset,
        GrabbedFrame frame,
        string cameraName,
        string? clipPath,
        System.Func<double, DetectionFrameDto?> snapshotFor,
        double fallbackPositionSeconds)
    {
        // Only used when the frame carries no decoder position.
        var positionSeconds = frame.StreamPosition is { } p ? p.TotalSeconds : fallbackPositionSeconds;
        // A null snapshot means no predictions were recorded at this position, not that nothing
        // was detected.
        var snapshot = snapshotFor(positionSeconds);

        var boxes = snapshot == null
            ? new List<AnnotationDto>()
            : MapSidecar(dataset, snapshot);

        var source = new ImageSourceDto
        {
            Kind = "event",
            Path = clipPath,
            CameraName = cameraName,
                ClipOffsetSeconds = positionSeconds,
            CapturedAt = System.DateTime.Now,
        };

        // A snapshot already labels the frame. Without one, the frame goes through AfterAdd.
        var state = snapshot == null ? ReviewState.Unlabelled : ReviewState.Reviewed;

        var summary = await Task.Run(async () =>
        {
            var result = AddFrame(dataset, frame, source, boxes, state);
            if (snapshot is null)
            {
                await RunAfterAdd(dataset, result);
            }
            return IntakeSummary.Empty.Plus(result);
        });

        return Finish(dataset, summary);
    }

    private AddImageResult AddFrame(
        Dataset dataset,
        GrabbedFrame frame,
        ImageSourceDto source,
        List<AnnotationDto>? boxes = null,
        ReviewState state = ReviewState.Unlabelled)
    {
        // Held for reading so the pixel buffer cannot be replaced while it is copied into a
        // bitmap.
        using (frame.Data.TakeForReading())
        {
            return _repository.AddRgbaFrame(dataset, frame.Data.Data, frame.Data.Width, frame.Data.Height,
                source, boxes, state);
        }
    }

    /// <summary>
    /// Move a window's predictions into the dataset's classes.
    ///
    /// Each box goes through <see cref="CocoFormat.Normalize"/> against a unit frame. The class map decides
    /// which dataset class a predicted label trains as. A label the map routes nowhere, or a box that does
    /// not normalise, is dropped.
    /// </summary>
    private static List<AnnotationDto> MapSidecar(Dataset dataset, DetectionFrameDto snapshot)
    {
        var boxes = new List<AnnotationDto>();
        foreach (var p in snapshot.Predictions)
        {
            var target = dataset.MapLabel(EventSidecarSource, p.Label);
            if (target == null)
            {
                continue;
            }

            // Predictions are already fractions of the frame, so a 1×1 frame keeps them unscaled:
            // x 0.25 stays 0.25.
            var ann = CocoFormat.Normalize(p.X, p.Y, p.Width, p.Height, 1, 1, target.Id);
            if (ann == null)
            {
                continue;
            }

            // Confidence is carried over so the review page can tell predicted boxes from drawn
            // ones.
            ann.Confidence = p.Confidence;
            boxes.Add(ann);
        }
        return boxes;
    }

    /// <summary>
    /// A service's failure must not fail the frame — the frame is already stored — so it is logged and
    /// swallowed here.
    /// </summary>
    private async Task RunAfterAdd(Dataset dataset, AddImageResult result)
    {
        // Duplicates and invalid frames are not passed on, so a model never re-labels a frame
        // already stored.
        if (result.Status != AddImageStatus.Added || AfterAdd is null) return;
        try
        {
            await AfterAdd(dataset, result.Image);
        }
        catch (System.Exception e)
        {
            _logger.Warn(e, "Auto-label on add failed for {0}", result.Image.FileName);
        }
    }

    private IntakeSummary Finish(Dataset dataset, IntakeSummary summary)
    {
        _logger.Info("Dataset '{0}': {1}", dataset.Name, summary);
        // Raised on whatever thread finished the await, which need not be the UI thread.
        Completed?.Invoke(this, (dataset, summary));
        return summary;
    }

    private static IEnumerable<string> Expand(string path)
    {
        if (System.IO.Directory.Exists(path))
        {
            return System.IO.Directory.EnumerateFiles(path, "*", System.IO.SearchOption.AllDirectories)
                .Where(IsImage)
                .OrderBy(p => p);
        }

        return File.Exists(path) && IsImage(path) ? [path] : [];
    }

    private static bool IsImage(string path)
        => System.Array.IndexOf(ImageExtensions, System.IO.Path.GetExtension(path).ToLowerInvariant()) >= 0;
}
