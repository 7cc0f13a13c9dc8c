/*
 * Detection layer named "replay" that runs no inference: frame feeding, model loading and camera
 * attachment do nothing, and the detector state is always NotLoaded. Its only state is whatever is
 * assigned to CurrentDetections, which Reset clears, and disposal releases its statistics
 * provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.Statistics;

using StatisticsProviderBase = RalteRex.Common.Models.Statistics.StatisticsProviderBase;
using RalteRex.Gui.LiveCamera.Stats;

namespace RalteRex.Gui.LiveCamera;

internal class ReplayDetectionLayer : IDetectionLayer, IAsyncDisposable
{
    /// <summary>
    /// Assigning here raises no event; none of the events in this class are raised by its own code.
    /// </summary>
    public DetectionResult? CurrentDetections { get; set; }

    public string Name => "replay";
    public event EventHandler<DetectionResult>? CurrentDetectionsChanged;
    public event EventHandler<ObjectDetectorState>? ObjectDetectionStateChanged;
    public event EventHandler<int>? ObjectDetectionStatePercentChanged;
    public event EventHandler<GstNewSampleArgs>? FrameReceived;
    public event EventHandler<string?>? InferenceErrorChanged;
    public string EngineName => string.Empty;
    public float Confidence { get; set; }
    public bool IsPaused { get; set; }
    public DetectionModel? DetectionModel => null;
    public ObjectDetectorState ObjectDetectionState => ObjectDetectorState.NotLoaded;
    public string[] LabelFilter { get; set; } = [];
    public StatisticsProviderBase StatisticsProvider { get; } = new DetectionLayerStatisticsProvider();

    /// <summary>
    /// Zero interval and empty filter and zone are plain defaults; nothing in this class reads
    /// them.
    /// </summary>
    public TimeSpan ObjectDetectionInterval { get; set; } = TimeSpan.Zero;

    public string SelectedZone { get; set; } = string.Empty;

    public void FeedFrame(IVideoFrame frame) { }
    public void LoadDetectionModel(CancellationToken token) { }
    public void Reset() { CurrentDetections = null; }
    public Task SetCamera(ILiveCameraModel? cameraModel) => Task.CompletedTask;
    public ValueTask DisposeAsync()
    {
        StatisticsProvider.Dispose();
        return ValueTask.CompletedTask;
    }
}
