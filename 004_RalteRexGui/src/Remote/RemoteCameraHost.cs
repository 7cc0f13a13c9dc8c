/*
 * Serves a phone's remote requests against this machine's cameras and recorded events. Camera-set
 * layouts, camera lists, holds and snapshots are built on the Avalonia UI dispatcher, where the
 * GUI's repository and app model are read. Event queries run on the thread pool over the event
 * log. Holding a camera starts it through the repository, attaches a small low-rate video branch,
 * and returns a lease whose release removes that branch and releases the camera, again on the
 * dispatcher. The lease creates a RemoteDetectionForwarder for each sink, which sends that
 * camera's detection results with a number for each layer.
 */
using System.Drawing;
using System.Reflection;
using Avalonia.Threading;
using RalteRex.Common.Models;
using RalteRex.Gui.ApplicationRoot;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Events;
using RalteRex.Gui.LiveCamera.Capture;
using RalteRex.Gui.Services;
using RalteRex.Remote;

namespace RalteRex.Gui.Remote;

/// <summary>
/// Lets a phone list, hold and snapshot the cameras on this machine and browse its recorded
/// events, through the GUI's own camera services. Every call that touches the GUI's camera
/// objects is marshalled onto the dispatcher; event browsing runs on the thread pool.
/// </summary>
public sealed class RemoteCameraHost : IRemoteCameraHost
{
    private static readonly NLog.ILogger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly CameraListProvider cameraList;
    private readonly CameraRepository repository;
    private readonly RemoteSnapshotService snapshots;
    private readonly EventLogService eventLog;
    /// <summary>
    /// Resolved on first use inside ListCameraSetsAsync, on the UI thread.
    /// </summary>
    private readonly Lazy<AppModel> appModel;

    public RemoteCameraHost(
        CameraListProvider cameraList,
        CameraRepository repository,
        RemoteSnapshotService snapshots,
        EventLogService eventLog,
        Lazy<AppModel> appModel)
    {
        this.cameraList = cameraList;
        this.repository = repository;
        this.snapshots = snapshots;
        this.eventLog = eventLog;
        this.appModel = appModel;
    }

    public Task<RemoteCameraSets> ListCameraSetsAsync()
    {
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            AppModel app = appModel.Value;
            return new RemoteCameraSets(
                (app.GetConfig().CameraSets ?? [])
                    .Select(set =>
                    {
                        // Tile geometry comes from GridLayouts; a camera is matched only by the
                        // exact Row and Column of a tile's top-left cell.
                        GridLayout layout = GridLayouts.Get(set);
                        return new RemoteCameraSet(
                            set.Id,
                            set.Name,
                            layout.Rows,
                            layout.Cols,
                            layout
                                .Tiles
                                .Select(tile =>
                                {
                                    Guid? cameraId = set
                                        .Cameras
                                        .FirstOrDefault(c => c.Row == tile.Row && c.Column == tile.Column)
                                        ?.CameraId;
                                    // A tile with no matching entry, or one whose CameraId is
                                    // Guid.Empty, is sent with a null camera. For example, a tile
                                    // at (0,1) with no camera listed at (0,1) stays empty.
                                    return new RemoteGridTile(
                                        tile.Row,
                                        tile.Column,
                                        tile.RowSpan,
                                        tile.ColumnSpan,
                                        cameraId is { } id && id != Guid.Empty ? id : null);
                                })
                                .ToList());
                    })
                    .ToList(),
                app.ActiveCameraSet?.Id);
        })
            .GetTask();
    }

    public string InstallationName => Environment.MachineName;

    /// <summary>
    /// Falls back to an empty string when there is no entry assembly or it lacks an informational
    /// version attribute.
    /// </summary>
    public string AppVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "";

    public Task<IReadOnlyList<RemoteCamera>> ListCamerasAsync()
    {
        return Dispatcher.UIThread.InvokeAsync<IReadOnlyList<RemoteCamera>>(() =>
        {
            // Running cameras keyed by id. A configured camera that is not running gets IsRunning
            // false, a null codec and a 0x0 resolution.
            Dictionary<Guid, RalteRex.Gui.LiveCamera.LiveCameraModel> running = repository.ActiveCameras.ToDictionary(c => c.CameraId);
            return cameraList
                .AvailableCameras
                .Select(config =>
                {
                    RalteRex.Gui.LiveCamera.LiveCameraModel? model = running.GetValueOrDefault(config.Id);
                    RalteRex.Gstreamer.Stats.StreamInfo? stream = model?.LiveCapture.StreamInfo;
                    return new RemoteCamera(
                        config.Id,
                        config.Name,
                        model?.State == RalteRex.Gui.LiveCamera.Capture.CaptureStatus.Started,
                        stream?.Codec,
                        stream?.Resolution.Width ?? 0,
                        stream?.Resolution.Height ?? 0);
                })
                .ToList<RemoteCamera>();
        })
            .GetTask();
    }

    public Task<RemoteCameraLease?> AcquireAsync(Guid cameraId)
    {
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The name is used only in log lines. An unknown camera is logged by the first 8 hex
            // digits of its id in "N" format.
            string name = cameraList.AvailableCameras.FirstOrDefault(c => c.Id == cameraId)?.Name ??
                          cameraId.ToString("N")[..8];
            // State before starting, read only for the log line; null means the camera was not
            // active.
            CaptureStatus? wasRunning = repository.ActiveCameras.FirstOrDefault(c => c.CameraId == cameraId)?.State;

            // GetAndStart returning null means there is no such camera, so the phone gets no
            // lease.
            RalteRex.Gui.LiveCamera.LiveCameraModel? model = await repository.GetAndStart(cameraId);
            if (model is null)
            {
                Log.Info("[Remote] Camera {0} requested by a phone does not exist", name);
                return null;
            }

            Log.Info("[Remote] Camera {0} held for a phone ({1}, tap {2})",
                name,
                wasRunning is { } w ? $"was {w}" : "starting it",
                model.LiveCapture.EncodedVideo.IsAttached ? "attached" : "not attached yet");

            // A 160x90 RGBA branch limited to one frame per second, kept for the whole lease and
            // disposed when it is released.
            IVideoBranch keepAlive = model.RequestVideoBranch(new Size(160, 90), "RGBA", false, null, "remote-keepalive", true);
            keepAlive.MinFrameInterval = TimeSpan.FromSeconds(1);
            return new RemoteCameraLease(
                model.LiveCapture.EncodedVideo,
                release: () => new ValueTask(Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    Log.Info("[Remote] Camera {0} released by a phone", name);
                    await keepAlive.DisposeAsync();

                    await repository.ReleaseCamera(cameraId);
                })),
                sink => new RemoteDetectionForwarder(model, sink)
            );
        });
    }

    public Task<byte[]?> SnapshotAsync(Guid cameraId, int maxWidth)
    {
        // GetAsync is started on the UI thread. The returned task completes with its byte array,
        // which is null when no snapshot is produced.
        return Dispatcher.UIThread.InvokeAsync(() => snapshots.GetAsync(cameraId, maxWidth));
    }

    public Task<RemoteEventPage> ListEventsAsync(RemoteEventQuery query)
    {
        return Task.Run(() =>
        {
            // The whole event log is read on every query.
            IReadOnlyList<CameraEvent> events = eventLog.GetEvents();

            // The label list covers all events, not just the filtered page. Case-insensitive
            // Distinct keeps the first spelling seen, so "Car", "car", "person" gives ["Car",
            // "person"].
            List<string> labels = events
                .SelectMany(e => e.ObjectTypes)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // BeforeUtc is an exclusive cursor and results are newest first. With events at 10:00,
            // 10:05 and 10:10, BeforeUtc 10:10 and Limit 1, only 10:05 is returned; passing 10:05
            // next time gives 10:00.
            List<RemoteEvent> page = events
                .Select(e => (e, ToUtc: ToUtc(e.Timestamp)))
                .Where(x => query.BeforeUtc is not { } before || x.ToUtc < before)
                .Where(x => query.CameraId is not { } id || x.e.CameraId == id)
                .Where(x => query.Label is null ||
                            x.e.ObjectTypes.Contains(query.Label, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(x => x.ToUtc)
                .Take(query.Limit)
                .Select(x => new RemoteEvent(
                    x.e.Id,
                    x.ToUtc,
                    x.e.CameraId,
                    x.e.CameraName,
                    x.e.EventTypes,
                    x.e.ObjectTypes,
                    x.e.Detections.Select(d => new RemoteEventDetection(d.Label, d.Region, d.Direction)).ToList(),
                    HasVideo: x.e.VideoPath is not null && File.Exists(x.e.VideoPath),
                    HasDetections: x.e.DetectionsPath is not null && File.Exists(x.e.DetectionsPath)))
                .ToList();

            return new RemoteEventPage(page, labels);
        });
    }

    public Task<RemoteEventFiles?> GetEventFilesAsync(Guid eventId)
    {
        return Task.Run(() =>
        {
            // A linear search over the full event list. An unknown id yields null rather than an
            // empty file set.
            CameraEvent? e = eventLog.GetEvents().FirstOrDefault(ev => ev.Id == eventId);
            if (e is null)
            {
                return null;
            }

            // Only from under the recordings folder.
            return new RemoteEventFiles(InRecordings(e.VideoPath), InRecordings(e.DetectionsPath));
        });
    }

    /// <summary>
    /// Returns the full path only if it lies under the recordings folder; otherwise returns null. A
    /// null or empty path also gives null.
    /// </summary>
    private static string? InRecordings(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // One trailing separator is forced so that a root of /rec matches /rec/a.mp4 but not
        // /recother/a.mp4. The comparison ignores case.
        string recordings = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RalteRex.Common.Helpers.EnvHelper.GetRecordingsPath())) + Path.DirectorySeparatorChar;
        string file = Path.GetFullPath(path);
        if (file.StartsWith(recordings, StringComparison.OrdinalIgnoreCase))
        {
            return file;
        }

        Log.Warn("[Remote] An event file outside the recordings folder was not sent to a phone: {0}", file);
        return null;
    }

    /// <summary>
    /// ToUniversalTime treats Unspecified times as local, so only Utc values pass through
    /// unchanged.
    /// </summary>
    private static DateTime ToUtc(DateTime t) => t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();
}

/// <summary>
/// Pushes every detection result of a camera's layers to a phone, and tells it when a layer
/// goes away.
/// </summary>
internal sealed class RemoteDetectionForwarder : IDisposable
{
    private readonly RalteRex.Gui.LiveCamera.LiveCameraModel _camera;
    private readonly Action<RemoteDetections> _sink;

    /// <summary>
    /// A stable ID per layer, starting at 1.
    /// </summary>
    private readonly Dictionary<RalteRex.Common.Models.ObjectDetection.IDetectionLayer, int> _layerIds =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// 0 while live, 1 once Dispose has run; set only through Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public RemoteDetectionForwarder(RalteRex.Gui.LiveCamera.LiveCameraModel camera, Action<RemoteDetections> sink)
    {
        _camera = camera;
        _sink = sink;

        // Both handlers stay attached until Dispose removes them.
        camera.DetectionResultReady += OnResult;
        camera.DetectionLayerRemoved += OnLayerRemoved;
    }

    /// <summary>
    /// Ids are handed out in the order layers first produce a result, as Count + 1, so the first
    /// layer gets 1. The lock guards the map shared by both event handlers.
    /// </summary>
    private int LayerId(RalteRex.Common.Models.ObjectDetection.IDetectionLayer layer)
    {
        lock (_layerIds)
        {
            if (!_layerIds.TryGetValue(layer, out int id))
            {
                _layerIds[layer] = id = _layerIds.Count + 1;
            }

            return id;
        }
    }

    private void OnResult(RalteRex.Common.Models.ObjectDetection.IDetectionLayer layer, RalteRex.Common.Models.ObjectDetection.DetectionResult result)
    {
        // Results arriving after Dispose are dropped.
        if (_disposed != 0)
        {
            return;
        }

        // Each prediction becomes one box. Confidence is narrowed to float.
        List<RemoteBox> boxes = result
            .Predictions
            .Select(p => new RemoteBox(p.Rect.X, p.Rect.Y, p.Rect.Width, p.Rect.Height, p.Label, (float)p.Confidence, p.TrackId, p.IsActive))
            .ToList();

        _sink(new RemoteDetections(LayerId(layer), result.FramePts, boxes));
    }

    private void OnLayerRemoved(object? sender, RalteRex.Common.Models.ObjectDetection.IDetectionLayer layer)
    {
        int id;
        lock (_layerIds)
        {
            // A layer that never produced a result has no id, so its removal sends nothing.
            if (!_layerIds.Remove(layer, out id))
            {
                return;
            }
        }

        if (_disposed == 0)
        {
            // A message with a null frame PTS and no boxes tells the phone this layer id is gone.
            _sink(new RemoteDetections(id, null, []));
        }
    }

    public void Dispose()
    {
        // Only the first call unsubscribes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _camera.DetectionResultReady -= OnResult;
        _camera.DetectionLayerRemoved -= OnLayerRemoved;
    }
}
