using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models.ObjectDetection;

namespace RalteRex.Common.Models;

/// <summary>
/// Camera surface used by views and plugins; zones are exposed as names here and resolved through
/// GetZoneByName.
/// </summary>
public interface ICameraInterface
{
    /// <summary>
    /// All zones belonging to this camera, as configured in the camera settings.
    /// </summary>
    IReadOnlyList<string> Zones { get; }

    /// <summary>
    /// Look up a zone by name.
    /// </summary>
    CameraZone GetZoneByName(string name);

    /// <summary>
    /// The friendly name of the currently selected camera.
    /// </summary>
    string CameraName { get; }

    /// <summary>
    /// Whether a camera is currently selected.
    /// </summary>
    bool IsCameraSelected { get; }

    /// <summary>
    /// Raised when the camera definition changes. The view
    /// must re-read <see cref="CameraName"/> and <see cref="Zones"/>.
    /// </summary>
    event EventHandler ZonesUpdated;

    /// <summary>
    /// Adds a new detection layer owned by the given ID.
    /// </summary>
    /// <param name="ownerId">The unique identifier for the owner of the detection layer.</param>
    /// <param name="modelId">The detection model to use.</param>
    Task<IDetectionLayer> AddDetectionLayer(Guid ownerId, DetectionModel modelId);

    /// <summary>
    /// Removes the detection layer that AddDetectionLayer created for the same owner id.
    /// </summary>
    Task UnloadDetectionLayer(Guid ownerId);

    /// <summary>
    /// Starts recording the camera, optionally to <paramref name="path"/>.
    /// </summary>
    void StartRecording(string path = null);

    /// <summary>
    /// Stops the recording.
    /// </summary>
    void StopRecording();

    /// <summary>
    /// Extracts the recorded video between <paramref name="from"/> and
    /// <paramref name="to"/> to <paramref name="outputPath"/>. Returns the
    /// actual start of the extracted clip, or null if nothing was extracted.
    /// </summary>
    Task<DateTime?> ExtractClipAsync(DateTime from, DateTime to, string outputPath);

    /// <summary>
    /// Sets an owner's motion grid for this camera.
    /// </summary>
    void SetMotionGrid(Guid ownerId, MotionGridData grid);

    /// <summary>
    /// The current per-owner motion grids of this camera.
    /// </summary>
    IReadOnlyList<MotionGridData> MotionGrids { get; }

    /// <summary>
    /// Owner-keyed branch request; exclusive and purpose are passed through to the pipeline
    /// unchanged.
    /// </summary>
    IVideoBranch RequestVideoBranch(Guid ownerId, Size size, string purpose = "video", bool exclusive = false);
}

/// <summary>
/// Camera-side model handed to detection layers through IDetectionLayer.SetCamera.
/// </summary>
public interface ILiveCameraModel
{
    Guid CameraId { get; }
    string CameraName { get; }
    /// <summary>
    /// Settable so that recording and signal state can be changed from outside the model.
    /// </summary>
    bool IsRecording { get; set; }

    /// <summary>
    /// True while the camera has lost signal.
    /// </summary>
    bool IsSignalLost { get; set; }

    /// <summary>
    /// Why the signal is lost, while <see cref="IsSignalLost"/> is true.
    /// </summary>
    string SignalLostReason { get; }

    /// <summary>
    /// The camera's configured zones, in order.
    /// </summary>
    IReadOnlyList<CameraZone> Zones { get; }

    /// <summary>
    /// The camera's configured detection areas, in order.
    /// </summary>
    IReadOnlyList<CameraRect> DetectionAreas { get; }

    /// <summary>
    /// Requests a video branch from this camera's pipeline.
    /// </summary>
    IVideoBranch RequestVideoBranch(Size size, string format, bool isFlipped = false, string memoryType = null, string purpose = "video", bool exclusive = false);
}

/// <summary>
/// A consumer's tap on the camera pipeline; dispose it asynchronously to release it.
/// </summary>
public interface IVideoBranch : IAsyncDisposable
{
    Size Size { get; }
    /// <summary>
    /// Raised per delivered frame, subject to MinFrameInterval and IsConsumerBusy.
    /// </summary>
    event EventHandler<GstNewSampleArgs> FrameReceived;
    /// <summary>
    /// Latest frame, for polling instead of subscribing to FrameReceived.
    /// </summary>
    IVideoFrame GetLastSample();
    string Name { get; }
    /// <summary>
    /// Minimum interval between delivered frames.
    /// </summary>
    TimeSpan MinFrameInterval { get; set; }
    /// <summary>
    /// True while the consumer is still working on the last delivered frame.
    /// </summary>
    bool IsConsumerBusy { get; set; }

    /// <summary>
    /// Returns the output dimensions for a given camera resolution.
    /// </summary>
    Func<Size, Size> OutputSizeSelector { get; set; }

    /// <summary>
    /// Reapplies OutputSizeSelector, e.g. after the selector or the camera resolution changes.
    /// </summary>
    void RefreshOutputSize();
}
