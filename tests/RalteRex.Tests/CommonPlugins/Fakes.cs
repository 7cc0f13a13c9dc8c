/*
 * Test doubles shared by the plugin tests: a camera, a detection layer and a video branch that the
 * test drives by hand, an in-memory RGB frame, a resolver log that collects lines, and a
 * collection for tests that touch process-wide state. A trigger under test asks FakeCamera for a
 * layer, a branch or a motion grid. The camera keeps what it handed out in Layer, Branch and
 * Grids, so the test can read them back and push detections or frames into them. Pushing raises
 * the events the trigger subscribed to. Most other members return fixed values or do nothing.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.Statistics;
using RalteRex.Common.Plugin;

namespace RalteRex.Tests.CommonPlugins;

/// <summary>The camera side a trigger or action talks to, as 004's CameraActionItemModel offers it.</summary>
internal sealed class FakeCamera : ICameraInterface
{
    public List<CameraZone> ZoneList { get; } = [];
    /// <summary>
    /// Keyed by owner id, so a later grid from the same owner replaces the earlier one. A null grid
    /// is stored under its key, but MotionGrids leaves it out.
    /// </summary>
    public Dictionary<Guid, MotionGridData?> Grids { get; } = [];
    public FakeLayer? Layer { get; private set; }
    public FakeBranch? Branch { get; private set; }

    /// <summary>
    /// Each read builds a new list of names. GetZoneByName throws InvalidOperationException when no
    /// zone has the name.
    /// </summary>
    public IReadOnlyList<string> Zones => ZoneList.Select(z => z.Name).ToList();
    public CameraZone GetZoneByName(string name) => ZoneList.First(z => z.Name == name);
    public string CameraName => "Porch";
    public bool IsCameraSelected => true;
    /// <summary>
    /// Subscribers are accepted and dropped, so ZonesUpdated never fires.
    /// </summary>
    public event EventHandler? ZonesUpdated { add { } remove { } }
    /// <summary>
    /// Each call replaces Layer, so only the most recently created layer can be reached. The owner
    /// id is ignored.
    /// </summary>
    public Task<IDetectionLayer> AddDetectionLayer(Guid ownerId, DetectionModel model) => Task.FromResult<IDetectionLayer>(Layer = new FakeLayer(model));
    public Task UnloadDetectionLayer(Guid ownerId) => Task.CompletedTask;
    public void StartRecording(string? path = null) { }
    public void StopRecording() { }
    public Task<DateTime?> ExtractClipAsync(DateTime from, DateTime to, string outputPath) => Task.FromResult<DateTime?>(null);
    public void SetMotionGrid(Guid ownerId, MotionGridData? grid) => Grids[ownerId] = grid;
    public IReadOnlyList<MotionGridData> MotionGrids => Grids.Values.OfType<MotionGridData>().ToList();

    /// <summary>
    /// Branch likewise holds only the latest branch. Purpose and exclusive are ignored, and the
    /// branch reports the requested size.
    /// </summary>
    public IVideoBranch RequestVideoBranch(Guid ownerId, Size size, string purpose = "video", bool exclusive = false) =>
        Branch = new FakeBranch(size);
}

/// <summary>A detection layer whose results the test hands in, as 004's DetectionLayer raises them.</summary>
internal sealed class FakeLayer(DetectionModel model) : IDetectionLayer
{
    public string Name => "fake";
    public string EngineName => "none";
    /// <summary>
    /// Confidence, LabelFilter, ObjectDetectionInterval and SelectedZone are plain settable
    /// properties, so a test can read back what the trigger wrote to them.
    /// </summary>
    public float Confidence { get; set; }
    public string[] LabelFilter { get; set; } = [];
    public DetectionResult CurrentDetections { get; private set; } = new();
    public DetectionModel DetectionModel => model;
    public event EventHandler<DetectionResult>? CurrentDetectionsChanged;
    public ObjectDetectorState ObjectDetectionState => ObjectDetectorState.Running;
    public TimeSpan ObjectDetectionInterval { get; set; }
    public event EventHandler<ObjectDetectorState>? ObjectDetectionStateChanged { add { } remove { } }
    public event EventHandler<int>? ObjectDetectionStatePercentChanged { add { } remove { } }
    public event EventHandler<GstNewSampleArgs>? FrameReceived { add { } remove { } }
    public StatisticsProviderBase StatisticsProvider => null!;
    public string SelectedZone { get; set; } = string.Empty;
    public event EventHandler<string>? InferenceErrorChanged { add { } remove { } }
    public bool IsPaused { get; set; }
    public void FeedFrame(IVideoFrame frame) { }
    public void LoadDetectionModel(CancellationToken token) { }
    public void Reset() { }
    public Task SetCamera(ILiveCameraModel cameraModel) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Replaces the current result with a 640×480 frame holding the given predictions and raises
    /// CurrentDetectionsChanged on the caller's thread. Handlers have therefore run by the time
    /// Detect returns. With no arguments it reports a frame with no predictions.
    /// </summary>
    public void Detect(params Prediction[] predictions)
    {
        CurrentDetections = new DetectionResult { FrameSize = new Size(640, 480), Predictions = predictions };
        CurrentDetectionsChanged?.Invoke(this, CurrentDetections);
    }
}

internal sealed class FakeBranch(Size size) : IVideoBranch
{
    public Size Size => size;
    public event EventHandler<GstNewSampleArgs>? FrameReceived;
    public IVideoFrame GetLastSample() => null!;
    public string Name => "fake-branch";
    public TimeSpan MinFrameInterval { get; set; }
    public bool IsConsumerBusy { get; set; }
    public Func<Size, Size> OutputSizeSelector { get; set; } = s => s;
    public void RefreshOutputSize() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Raises FrameReceived on the caller's thread, so a subscribed trigger has processed the frame
    /// before Deliver returns.
    /// </summary>
    public void Deliver(IVideoFrame frame) => FrameReceived?.Invoke(this, new GstNewSampleArgs(frame));
}

/// <summary>A packed RGB frame held in managed memory.</summary>
internal sealed class RgbFrame(int width, int height, byte[] pixels) : IVideoFrame
{
    public Size Size => new(width, height);
    /// <summary>
    /// The timestamp is fixed when the frame is created, not each time it is read.
    /// </summary>
    public DateTime? Timestamp { get; } = DateTime.Now;
    public TimeSpan? StreamPosition => null;
    public bool IsPreroll => false;
    public Guid CameraId => Guid.Empty;
    /// <summary>
    /// Three bytes per pixel, matching the "RGB" format and the width × height × 3 buffers the
    /// tests build.
    /// </summary>
    public int ElementSize => 3;
    public string Format => "RGB";
    public double? Fps => 10;
    public bool ShouldDispose { get; set; } = true;
    /// <summary>
    /// Copies min(length, pixels.Length) bytes. A smaller target gets a cut-off frame, and a larger
    /// one keeps its unwritten tail. It reports success in every case.
    /// </summary>
    public bool ExtractFrame(IntPtr data, int length)
    {
        Marshal.Copy(pixels, 0, data, Math.Min(length, pixels.Length));
        return true;
    }
    public void Dispose() { }
}

/// <summary>
/// Each line gets an "I ", "W " or "E " prefix, which tests match on. string.Format throws
/// FormatException when fmt has a placeholder without a matching argument.
/// </summary>
internal sealed class ListLog : IResolverLog
{
    public List<string> Lines { get; } = [];
    public void Info(string fmt, params object[] args) => Lines.Add("I " + string.Format(fmt, args));
    public void Warning(string fmt, params object[] args) => Lines.Add("W " + string.Format(fmt, args));
    public void Error(string fmt, params object[] args) => Lines.Add("E " + string.Format(fmt, args));
}

/// <summary>
/// Tests that change process-wide state (the NLog configuration through AppLog.Attach, PATH) run
/// on their own, after the parallel ones.
/// </summary>
[CollectionDefinition(nameof(ProcessWideState), DisableParallelization = true)]
public sealed class ProcessWideState;
