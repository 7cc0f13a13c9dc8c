using System;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Models.Statistics;

namespace RalteRex.Common.Models.ObjectDetection;

/// <summary>
/// Represents an object detection layer that can process video frames, detect objects, and expose detection state and
/// results.
/// </summary>
public interface IDetectionLayer : IAsyncDisposable
{
    string Name { get; }
    string EngineName { get; }

    /// <summary>
    /// Detections below this confidence are expected to be left out of the results.
    /// </summary>
    float Confidence { get; set; }

    /// <summary>
    /// The classes to detect.
    /// </summary>
    string[] LabelFilter { get; set; }

    /// <summary>
    /// Latest result; CurrentDetectionsChanged carries the same value when it changes.
    /// </summary>
    DetectionResult CurrentDetections { get; }
    DetectionModel DetectionModel { get; }
    event EventHandler<DetectionResult> CurrentDetectionsChanged;

    ObjectDetectorState ObjectDetectionState { get; }
    /// <summary>
    /// Time between inference runs on incoming frames.
    /// </summary>
    TimeSpan ObjectDetectionInterval { get; set; }

    event EventHandler<ObjectDetectorState> ObjectDetectionStateChanged;
    /// <summary>
    /// Progress percentage for the long-running states such as downloading or extracting
    /// dependencies.
    /// </summary>
    event EventHandler<int> ObjectDetectionStatePercentChanged;
    event EventHandler<GstNewSampleArgs> FrameReceived;

    StatisticsProviderBase StatisticsProvider { get; }

    /// <summary>
    /// Zone name, as listed in ICameraInterface.Zones, that detection is limited to.
    /// </summary>
    string SelectedZone { get; set; }

    event EventHandler<string> InferenceErrorChanged;

    bool IsPaused { get; set; }

    /// <summary>
    /// Pushes a frame in directly, as an alternative to frames arriving from the camera branch.
    /// </summary>
    void FeedFrame(IVideoFrame frame);

    /// <summary>
    /// Takes a token because loading can involve downloading and extracting dependencies.
    /// </summary>
    void LoadDetectionModel(CancellationToken token);


    void Reset();
    /// <summary>
    /// Attaches the layer to a camera model so it can take frames from that camera.
    /// </summary>
    Task SetCamera(ILiveCameraModel cameraModel);
}

/// <summary>
/// Lifecycle reported through ObjectDetectionStateChanged.
/// </summary>
public enum ObjectDetectorState
{
    Disabled,
    Loading,
    ExtractingDependencies,
    DownloadingDependencies,
    Preparing,
    Running,
    Error,
    NotLoaded,
    Ready,
    ModelDownloading,
    AwaitInitialization,
    Idle,
    // The same states under the names the trigger view reads.
    Downloading = DownloadingDependencies,
    Extracting = ExtractingDependencies,
    LoadingModel = Loading
}

public enum ObjectMotionState
{
    Unknown, // not enough observations yet
    New, // just entered the scene
    Moving, // actively moving
    Stationary, // stopped but expected to move again
    Parked // stopped and expected to remain (car park, waiting room...)
}
