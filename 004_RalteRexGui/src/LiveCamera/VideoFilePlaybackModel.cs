/*
 * Plays one saved video file through a GStreamer file playback and presents it as a camera model.
 * Zones, detection areas and a signal-lost reason are always empty. Transport calls such as play,
 * pause, seek, rate and stepping pass straight through to the playback. Video consumers receive
 * proxies kept in a list guarded by a lock, and callers asking for the same parameters share one
 * proxy. When the playback recreates its video tee, each live proxy is pointed at a newly
 * requested branch. End of stream is re-raised as Ended, and disposal tears down the branches
 * before the playback.
 */
using System.Drawing;
using Avalonia.Platform;
using RalteRex.Common.Models;
using RalteRex.Gstreamer;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Playbacks;
using NLog;
using SkiaSharp;

namespace RalteRex.Gui.LiveCamera;

/// <summary>
/// Playback model for saved video files. Supports pausing, seeking, stepping and
/// changing the playback <see cref="Rate"/>.
/// </summary>
public class VideoFilePlaybackModel : ILiveCameraModel, IAsyncDisposable
{
    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly GstFilePlayback _playback;
    private readonly GstStreamEventSource _eventSource;
    private readonly string _name;
    private readonly List<VideoBranchProxy> _videoBranches = [];
    private readonly object _videoBranchesLock = new();

    public VideoFilePlaybackModel(string filePath, IVideoViewProvider videoViewProvider)
    {
        _name = Path.GetFileNameWithoutExtension(filePath);
        // The handlers are attached before the event source is handed to the playback, so they are
        // in place before the playback can raise anything.
        _eventSource = new GstStreamEventSource();
        _eventSource.OnVideoTeeCreated += OnVideoTeeCreated;
        _eventSource.OnEos += OnEos;
        _playback = new GstFilePlayback(filePath, new D3D11GstreamerBackend(), _eventSource, videoViewProvider);
    }

    public event EventHandler? Ended;

    /// <summary>
    /// Guid.Empty means VideoFitService.GetOverride returns null for this model, so its fit mode
    /// always falls back to the global default.
    /// </summary>
    public Guid CameraId => Guid.Empty;
    public string CameraName => _name;

    public bool IsRecording
    {
        get; set;
    }
    public bool IsSignalLost
    {
        get; set;
    }
    public string? SignalLostReason => null;

    public IReadOnlyList<RalteRex.Common.Configuration.CameraZone> Zones => [];
    public IReadOnlyList<RalteRex.Common.Configuration.CameraRect> DetectionAreas => [];

    public Task StartAsync() => _playback.Start();

    public Task PlayAsync() => _playback.PlayAsync();
    public Task PauseAsync() => _playback.PauseAsync();
    public bool Seek(TimeSpan position) => _playback.Seek(position);

    public double Rate => _playback.Rate;
    public bool SetRate(double rate) => _playback.SetRate(rate);

    public Task<bool> StepForwardAsync() => _playback.StepForwardAsync();
    public Task<bool> StepBackwardAsync() => _playback.StepBackwardAsync();

    public TimeSpan? QueryPosition() => _playback.QueryPosition();
    public TimeSpan? QueryDuration() => _playback.QueryDuration();

    private void OnEos(object? sender, EventArgs e)
    {
        Ended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fires when the video tee is (re)created. Each live video branch is requested again
    /// from the playback; the proxies update in place, so consumer-side references stay valid.
    /// </summary>
    private void OnVideoTeeCreated(object? sender, EventArgs e)
    {
        List<VideoBranchProxy> live;
        // The list is snapshotted under the lock so the playback calls below run outside it, and
        // proxies that are already disposed are skipped.
        lock (_videoBranchesLock) live = [.. _videoBranches.Where(b => !b.IsDisposed)];
        foreach (var proxy in live)
        {
            // The branch is rebuilt from the parameters stored on the proxy; exclusivity is a
            // proxy-side flag and is not passed to the playback.
            var newTarget = _playback.RequestVideoBranch(proxy.Size, proxy.Format, proxy.IsFlipped,
                proxy.MemoryType, proxy.Purpose);

            var displaced = proxy.SetTarget(newTarget);
            if (displaced != null)
            {
                // The replaced branch is disposed on a background task so the tee event handler
                // does not wait for it, and failures are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await displaced.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "Failed to dispose displaced video branch {0}", displaced.Name);
                    }
                });
            }
        }
    }

    public IVideoBranch RequestVideoBranch(Size size, string format, bool isFlipped = false, string? memoryType = null,
        string purpose = "video", bool exclusive = false)
    {
        lock (_videoBranchesLock)
        {
            // Exclusive requests never reuse a branch, and exclusive proxies are never handed out
            // to others. Purpose is not part of the match, so a second "overlay" request with the
            // same size and format gets the proxy created with "video".
            var existing = exclusive ? null : _videoBranches.Find(v =>
                !v.IsExclusive &&
                v.Size == size &&
                v.Format == format &&
                v.MemoryType == memoryType &&
                v.IsFlipped == isFlipped &&
                !v.IsDisposed);

            if (existing != null)
            {
                // A shared proxy gains one reference per caller that receives it.
                existing.IncrementReference();
                return existing;
            }

            var target = _playback.RequestVideoBranch(size, format, isFlipped, memoryType, purpose);

            var proxy = new VideoBranchProxy(size, format, isFlipped, memoryType, purpose, exclusive);
            proxy.SetTarget(target);

            // The proxy is added only after it has a target, so a tee-recreation snapshot never
            // sees a proxy without one.
            _videoBranches.Add(proxy);

            return proxy;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops tee recreation from retargeting proxies while they are being
        // torn down.
        _eventSource.OnVideoTeeCreated -= OnVideoTeeCreated;
        _eventSource.OnEos -= OnEos;
        List<VideoBranchProxy> snapshot;
        lock (_videoBranchesLock)
        {
            snapshot = [.. _videoBranches];
            // Clearing under the lock means later RequestVideoBranch calls cannot reuse proxies
            // that are being disposed.
            _videoBranches.Clear();
        }

        foreach (var branch in snapshot)
        {
            try
            {
                // A failure is logged and the loop continues, so one bad branch does not block the
                // others or the playback disposal.
                await branch.DisposeOwned();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to dispose video branch {0} of clip {1}", branch.Name, _name);
            }
        }

        // The playback is disposed last, after all branches have been released.
        await _playback.DisposeAsync();
    }
}
