/*
 * Wraps one configured camera around a GStreamer-backed live capture, relaying its state, log and
 * video-tee events to the GUI and keeping per-camera data: detection layers, motion grids, a short
 * log buffer and shared video branches. The constructor builds a LiveCaptureGst, attaches
 * statistics and subscribes to capture events; Start launches capture, and UpdateConfig swaps in a
 * new capture and resubscribes. While capture is Started, a background loop periodically saves a
 * PNG snapshot through PhotoCapture. Consumers receive VideoBranchProxy objects, which are
 * retargeted whenever the capture raises its video-tee event, and DisposeAsync releases them
 * before the capture that created their targets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Configuration;
using RalteRex.Common.Helpers;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Gstreamer;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.LiveCamera.Capture;
using RalteRex.Gui.LiveCamera.Services;
using RalteRex.Gui.LiveCamera.Stats;
using RalteRex.Gui.Logging;
using RalteRex.Gui.Services;
using NLog;

namespace RalteRex.Gui.LiveCamera;

public class LiveCameraModel : IAsyncDisposable, ILogSource, ILiveCameraModel
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Not readonly because UpdateConfig replaces it; the forwarding properties and methods below
    /// always act on whichever capture is current.
    /// </summary>
    private RalteRex.Gui.LiveCamera.Capture.ILiveCapture _liveCapture;
    private readonly CameraListProvider _cameraConfigService;
    private readonly ConfigService _configService;
    private readonly RalteRex.Gstreamer.IVideoViewProvider _videoViewProvider;
    private readonly StreamSources.StreamSourceService _streamSourceService;
    private readonly Gstreamer.Devices.UsbCameraDeviceService _usbCameraDeviceService;

    private CameraStatisticsProvider _statisticsProvider;
    private CameraConfig _cameraConfig;
    private CancellationTokenSource? _snapshotCts;

    /// <summary>
    /// Creates a model for a given camera config; the other constructor arguments are supplied by
    /// whatever implements the delegate.
    /// </summary>
    public delegate LiveCameraModel Factory(CameraConfig cameraConfig);

    public CameraConfig Config => _cameraConfig;
    public Guid CameraId => _cameraConfig.Id;
    public string CameraName => _cameraConfig.Name;
    public string StreamUri => _cameraConfig.Path;

    public IReadOnlyList<CameraZone> Zones => _cameraConfig.Zones;
    public IReadOnlyList<CameraRect> DetectionAreas => _cameraConfig.DetectionAreas;

    public event EventHandler? ZonesUpdated;
    public event EventHandler<CaptureStatus>? StateChanged;
    public event EventHandler<NLog.LogEventInfo>? OnLog;

    /// <summary>
    /// Forwarded from the current capture, so these values change when UpdateConfig installs a new
    /// one.
    /// </summary>
    public CaptureStatus State => _liveCapture.State;
    public CameraStatisticsProvider StatisticsProvider => _statisticsProvider;
    public Gstreamer.Playbacks.PlaybackCapabilities Capabilities => _liveCapture.Capabilities;
    public Gstreamer.Playbacks.PlaybackType PlaybackType => _liveCapture.PlaybackType;

    // Detection layers
    private readonly List<IDetectionLayer> _detectionLayers = [];
    public IReadOnlyList<IDetectionLayer> DetectionLayers => _detectionLayers;
    public event EventHandler<IDetectionLayer>? DetectionLayerAdded;
    public event EventHandler<IDetectionLayer>? DetectionLayerRemoved;


    // Motion grids keyed by owning detection layer id.
    private readonly ConcurrentDictionary<Guid, MotionGridData> _motionGrids = new();
    /// <summary>
    /// Returns a copy of the grids present at the moment of the call, one per owner id, in no
    /// defined order.
    /// </summary>
    public IReadOnlyList<MotionGridData> MotionGrids => [.. _motionGrids.Values];

    public ILiveCapture LiveCapture => _liveCapture;

    public bool IsRecording { get; set; }
    /// <summary>
    /// Maintained by OnCaptureStateChanged and written back to the camera list on every state
    /// change.
    /// </summary>
    public bool IsSignalLost { get; set; }
    public string? SignalLostReason => _liveCapture.LastErrorMessage;

    /// <summary>
    /// One file per camera; the "N" format gives the 32 hex digits of the id without hyphens.
    /// </summary>
    public string SnapshotFilePath => Path.Combine(EnvHelper.GetSnapshotsPath(), $"{CameraId:N}.png");

    public int Volume
    {
        get => _liveCapture.Volume;
        // Sets the value on the capture and also persists it, so the constructor's assignment
        // writes the configured volume back to the camera list as well.
        set
        {
            _liveCapture.Volume = value;
            _cameraConfigService.UpdateVolume(_cameraConfig.Id, value);
        }
    }

    public LiveCameraModel(
        CameraConfig cameraConfig,
        CameraListProvider cameraListProvider,
        ConfigService configService,
        VideoViewProviderFactory videoViewProviderFactory,
        RalteRex.Gui.LiveCamera.StreamSources.StreamSourceService streamSourceService,
        Gstreamer.Devices.UsbCameraDeviceService usbCameraDeviceService)
    {
        _cameraConfig = cameraConfig;
        _cameraConfigService = cameraListProvider;
        _configService = configService;
        _videoViewProvider = videoViewProviderFactory.Provider;
        _streamSourceService = streamSourceService;
        _usbCameraDeviceService = usbCameraDeviceService;
        // The capture must exist before statistics are attached and events subscribed, since both
        // read members of it.
        _liveCapture = new LiveCaptureGst(_videoViewProvider, _configService, _streamSourceService, _usbCameraDeviceService);
        _statisticsProvider = new CameraStatisticsProvider();

        LiveObjectCounters.Created(nameof(LiveCameraModel));

        _statisticsProvider.Attach(_liveCapture, _cameraConfig.Path, _cameraConfig.Name);
        SubscribeToEvents();

        // Restores the last persisted signal state so the UI can show it before any state change
        // arrives.
        IsSignalLost = cameraConfig.IsSignalLost;
        Volume = cameraConfig.Volume;
    }

    /// <summary>
    /// Only valid from Stopped; any other state throws. Counters and the log buffer are cleared
    /// first so the new run's statistics and log start empty.
    /// </summary>
    public async Task Start()
    {
        _logger.Info("LiveCameraModel::Start - {0}", _cameraConfig.Name);
        if (_liveCapture.State != CaptureStatus.Stopped)
        {
            throw new InvalidOperationException($"Camera is not stopped: {_liveCapture.State}");
        }

        _statisticsProvider.ResetCounters();
        ClearLogEntries();

        await _liveCapture.Start(_cameraConfig);
    }

    /// <summary>
    /// Only raises ZonesUpdated; Zones and DetectionAreas already read from the current config.
    /// </summary>
    internal void ConfigUpdated()
    {
        ZonesUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Holds at most the 25 most recent capture log entries (see OnLogFromCamera); the list itself
    /// is the lock object.
    /// </summary>
    private List<NLog.LogEventInfo> _logEntries = [];
    public IReadOnlyList<NLog.LogEventInfo> LogEntries
    {
        // Hands out a copy taken under the lock so callers can enumerate while new entries arrive.
        get { lock (_logEntries) return [.. _logEntries]; }
    }

    /// <summary>
    /// The lock covers only the membership change; SetCamera is awaited outside it. Adding a layer
    /// already present leaves the list unchanged but still runs the remaining steps.
    /// </summary>
    internal async Task AddDetectionLayer(IDetectionLayer detectionLayer)
    {
        lock (_detectionLayers)
        {
            if (!_detectionLayers.Contains(detectionLayer))
                _detectionLayers.Add(detectionLayer);
        }
        await detectionLayer.SetCamera(this);
        detectionLayer.CurrentDetectionsChanged += OnCurrentDetectionsChanged;

        DetectionLayerAdded?.Invoke(this, detectionLayer);
    }

    /// <summary>
    /// Publishes (or clears when <paramref name="grid"/> is null) the motion grid produced by one
    /// owning detection layer.
    /// </summary>
    public void SetMotionGrid(Guid ownerId, MotionGridData? grid)
    {
        // A non-null grid replaces any earlier one for the same owner; null removes it, and
        // removing an absent owner does nothing.
        if (grid != null)
            _motionGrids[ownerId] = grid;
        else
            _motionGrids.TryRemove(ownerId, out _);
    }

    /// <summary>
    /// Throws before touching the layer if it was never added; otherwise detaches it from the
    /// camera and stops forwarding its results.
    /// </summary>
    public async Task RemoveDetectionLayer(IDetectionLayer detectionLayer)
    {
        lock (_detectionLayers)
        {
            if (!_detectionLayers.Remove(detectionLayer))
                throw new InvalidOperationException("Detection layer not found");
        }
        await detectionLayer.SetCamera(null);
        detectionLayer.CurrentDetectionsChanged -= OnCurrentDetectionsChanged;

        DetectionLayerRemoved?.Invoke(this, detectionLayer);
    }

    public event Action<IDetectionLayer, DetectionResult>? DetectionResultReady;

    private void OnCurrentDetectionsChanged(object? sender, DetectionResult e)
    {
        // Forwards the layer as the first argument; notifications whose sender is not a detection
        // layer are dropped.
        if (sender is IDetectionLayer layer)
            DetectionResultReady?.Invoke(layer, e);
    }

    /// <summary>
    /// Undefined marks the signal as lost and Started clears it; any other state keeps the previous
    /// flag but still persists it. The snapshot loop runs only while the state is Started.
    /// </summary>
    private void OnCaptureStateChanged(object? sender, CaptureStatus state)
    {
        if (state == CaptureStatus.Undefined)
            IsSignalLost = true;
        if (state == CaptureStatus.Started)
            IsSignalLost = false;
        _cameraConfigService.UpdateIsSignalLost(CameraId, IsSignalLost);

        if (state == CaptureStatus.Started)
            StartSnapshotLoop();
        else
            StopSnapshotLoop();

        StateChanged?.Invoke(sender, state);
    }

    private void StartSnapshotLoop()
    {
        // Cancels any running loop first, so at most one snapshot loop exists per model.
        StopSnapshotLoop();
        _snapshotCts = new CancellationTokenSource();
        // Not awaited; SnapshotLoop catches its own exceptions.
        _ = SnapshotLoop(_snapshotCts.Token);
    }

    private void StopSnapshotLoop()
    {
        _snapshotCts?.Cancel();
        _snapshotCts?.Dispose();
        _snapshotCts = null;
    }

    private async Task SnapshotLoop(CancellationToken token)
    {
        try
        {
            // The first snapshot comes 3 to 10 seconds after start, then one every 5 to 6 minutes;
            // the random part staggers cameras that start together.
            await Task.Delay(TimeSpan.FromSeconds(3 + Random.Shared.NextDouble() * 7), token);
            while (!token.IsCancellationRequested)
            {
                await SaveSnapshot();
                await Task.Delay(TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(Random.Shared.NextDouble() * 60), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Snapshot loop failed for camera {0}", CameraName);
        }
    }

    private async Task SaveSnapshot()
    {
        // Writing to a .tmp file and moving it over the final name means the snapshot path only
        // ever holds a complete image; when the capture fails, the previous snapshot stays.
        var finalPath = SnapshotFilePath;
        var tmpPath = $"{finalPath}.tmp";
        if (await PhotoCapture.TakePhotoAsync(this, tmpPath))
            File.Move(tmpPath, finalPath, overwrite: true);
    }

    private void OnLogFromCamera(object? sender, GstLogEvent e)
    {
        // Appends under the lock and drops the oldest entry once there are more than 25;
        // subscribers and NLog are called outside the lock.
        var logEntry = e.ToNlogEntry(CameraName);
        lock (_logEntries)
        {
            _logEntries.Add(logEntry);
            if (_logEntries.Count > 25)
                _logEntries.RemoveAt(0);
        }
        OnLog?.Invoke(this, logEntry);
        _logger.Log(logEntry);
    }

    private void ClearLogEntries()
    {
        lock (_logEntries)
        {
            _logEntries.Clear();
        }
    }

    /// <summary>
    /// Must stay the exact mirror of UnsubscribeFromEvents, which UpdateConfig calls before
    /// disposing the old capture.
    /// </summary>
    private void SubscribeToEvents()
    {
        _liveCapture.StateChanged += OnCaptureStateChanged;
        _liveCapture.EventSource.OnLog += OnLogFromCamera;
        _liveCapture.EventSource.OnVideoTeeCreated += OnVideoTeeCreated;
    }

    private void UnsubscribeFromEvents()
    {
        _liveCapture.StateChanged -= OnCaptureStateChanged;
        _liveCapture.EventSource.OnLog -= OnLogFromCamera;
        _liveCapture.EventSource.OnVideoTeeCreated -= OnVideoTeeCreated;
    }

    internal void StartRecording()
    {
        // The name combines the camera name with a local timestamp, e.g. "Gate-20240101
        // 08_30_00.mp4".
        var filePath = Path.Combine(EnvHelper.GetRecordingsPath(), $"{CameraName}-{DateTime.Now:yyyyMMdd HH_mm_ss}.mp4");
        _logger.Info("StartRecording, camera = {0}, file = {1}", CameraName, filePath);
        _liveCapture.StartRecording(filePath);
        IsRecording = true;
    }

    /// <summary>
    /// Callers cannot await this method. The old capture is unsubscribed and disposed before the
    /// new one is created, attached to statistics and subscribed, and subscribing happens before
    /// Start so no early events are missed.
    /// </summary>
    internal async void UpdateConfig(CameraConfig config)
    {
        _cameraConfig = config;

        UnsubscribeFromEvents();
        await _liveCapture.DisposeAsync();

        _liveCapture = new LiveCaptureGst(_videoViewProvider, _configService, _streamSourceService, _usbCameraDeviceService);
        _statisticsProvider.Attach(_liveCapture, config.Path, config.Name);

        SubscribeToEvents();
        await _liveCapture.Start(config);
    }

    public string GetPipelineDotData() => _liveCapture.GetPipelineDotData();

    public TimeSpan? QueryPosition() => _liveCapture.QueryPosition();

    public TimeSpan? QueryDuration() => _liveCapture.QueryDuration();

    internal async Task StopRecording()
    {
        _logger.Info("StopRecording cameraName={0}", CameraName);
        await _liveCapture.StopRecording();
    }

    /// <summary>Extracts the wall-clock window [<paramref name="from"/>, <paramref name="to"/>] of the recording to <paramref name="outputFile"/>.</summary>
    internal async Task<DateTime?> ExtractClipAsync(DateTime from, DateTime to, string outputFile)
    {
        _logger.Info("ExtractClipAsync cameraName={0}, from={1:HH:mm:ss}, to={2:HH:mm:ss}", CameraName, from, to);
        return await _liveCapture.ExtractClipAsync(from, to, outputFile);
    }

    /// <summary>
    /// Guards _videoBranches; every read or change of the list takes this lock.
    /// </summary>
    private readonly object _videoBranchesLock = new();
    private List<VideoBranchProxy> _videoBranches = [];

    /// <summary>
    /// Runs when a capture builds a new video tee; each proxy not yet disposed asks the current
    /// capture for a matching branch.
    /// </summary>
    private void OnVideoTeeCreated(object? sender, EventArgs e)
    {
        _logger.Info("OnVideoTeeCreated - updating video branches for camera {0}", CameraName);

        // Re-bind every logical branch proxy to a freshly created upstream branch
        // from the new video tee.
        List<VideoBranchProxy> snapshot;
        lock (_videoBranchesLock)
        {
            // Copies the list under the lock so the capture calls below run without holding it.
            snapshot = _videoBranches.Where(b => !b.IsDisposed).ToList();
        }

        foreach (var proxy in snapshot)
        {
            var target = _liveCapture.RequestVideoBranch(proxy.Size, proxy.Format, proxy.IsFlipped, proxy.MemoryType, proxy.Purpose);
            // SetTarget returns the branch the proxy used before, which is released in the
            // background.
            DisposeDisplacedBranch(proxy.SetTarget(target));
        }
    }

    /// <summary>
    /// Null means the proxy had no previous target. Failures are logged rather than rethrown, since
    /// nothing awaits this task.
    /// </summary>
    private void DisposeDisplacedBranch(IVideoBranch? displaced)
    {
        if (displaced == null) return;

        // Dispose in the background so rebinding is not blocked.
        _ = Task.Run(async () =>
        {
            try
            {
                await displaced.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to dispose displaced video branch {0} for camera {1}", displaced.Name, CameraName);
            }
        });
    }

    /// <summary>
    /// Returns a consumer proxy. When <paramref name="exclusive"/> is false, reuses an existing
    /// shared branch with matching <paramref name="size"/>, <paramref name="format"/>,
    /// <paramref name="memoryType"/>, and <paramref name="isFlipped"/>; otherwise creates a new one
    /// and registers it for that shared signature. Exclusive branches always allocate their own
    /// real branch and are never shared.
    /// </summary>
    public IVideoBranch RequestVideoBranch(Size size, string format, bool isFlipped = false, string? memoryType = null, string purpose = "video", bool exclusive = false)
    {
        _logger.Info("RequestVideoBranch purpose={0}, size={1}, format={2}, memoryType={3}, exclusive={4}", purpose, size.IsEmpty ? "Full" : size.ToString(), format, memoryType ?? "In Proc", exclusive);

        lock (_videoBranchesLock)
        {
            // Prunes proxies whose consumers have all disposed them, so they can neither be
            // matched nor rebound later.
            _videoBranches.RemoveAll(v => v.IsDisposed);

            var existing = exclusive ? null : _videoBranches.Find(v => !v.IsExclusive && v.Size == size && v.Format == format && v.MemoryType == memoryType && v.IsFlipped == isFlipped && !v.IsDisposed);
            if (existing != null)
            {
                existing.IncrementReference();
                return existing;
            }

            // The real branch is created while the lock is held, so two concurrent requests with
            // one signature cannot both create a shared branch.
            var realBranch = _liveCapture.RequestVideoBranch(size, format, isFlipped, memoryType, purpose);
            var proxy = new VideoBranchProxy(size, format, isFlipped, memoryType, purpose, exclusive);
            proxy.SetTarget(realBranch);
            _videoBranches.Add(proxy);
            return proxy;
        }
    }

    /// <summary>
    /// Stops the snapshot loop first so no new photo branch is requested during teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        LiveObjectCounters.Disposed(nameof(LiveCameraModel));
        StopSnapshotLoop();
        _statisticsProvider.ResetCounters();

        // Dispose every logical proxy's target before disposing the capture
        // that created those targets.
        List<VideoBranchProxy> branches;
        lock (_videoBranchesLock)
        {
            // Takes and clears the list under the lock, so a later OnVideoTeeCreated finds no
            // proxies to rebind.
            branches = [.. _videoBranches];
            _videoBranches.Clear();
        }

        foreach (var branch in branches)
        {
            try
            {
                // Each proxy releases the target it owns; a failure is logged and the remaining
                // proxies are still disposed.
                await branch.DisposeOwned();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to dispose video branch {0} for camera {1}", branch.Name, CameraName);
            }
        }

        // Disposed only after every branch it created has been released.
        await _liveCapture.DisposeAsync();
        StatisticsProvider?.Dispose();
    }
}
