namespace RalteRex.Gui.Remote;

using Avalonia.Threading;
using RalteRex.Common.Models;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.LiveCamera.Capture;
using RalteRex.Gui.Services;
using NLog;
using SkiaSharp;
using System.Drawing;

/// Serves still photos for the remote app's camera thumbnails / snapshot endpoint: one small camera feed
/// per queried camera, fed by its video branch and kept as the most recent frame as JPEG. Camera rigs are
/// heavy - one rig per queried camera stays up until the feed goes unqueried for a while (no request for
/// <see cref="IdleTimeout"/>), rather than the rig being built and discarded per request.
public sealed class RemoteSnapshotService
{
	private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
	private static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1);
	private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(20);
	private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(4);
	private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);

	private CameraRepository _repository;

	public RemoteSnapshotService(CameraRepository repository)
	{
		_repository = repository;
		_feeds = [];
	}

	private const int MaxWidth = 640;

	private readonly Dictionary<Guid, Feed> _feeds;

	private DispatcherTimer? _sweep;

	/// The latest JPEG snapshot for a camera, resized to at most <paramref name="maxWidth"/> pixels wide, or
	/// null when the camera can't produce one. Starts a feed for the camera on first request, and keeps it as
	/// long as it keeps being requested. A camera the remote app opened for its stream is already running
	/// locally when this runs, but not necessarily to the point of producing frames yet - a fresh RTSP session or
	/// DJI rig is still mid-connect - so this waits briefly for the camera to come up rather than failing the
	/// first request made right after that open. Must run on the UI thread (reads the live camera model's state
	/// and manages the feed dictionary).
	public async Task<byte[]?> GetAsync(Guid cameraId, int maxWidth)
	{
		Dispatcher.UIThread.VerifyAccess();

		if (!_feeds.TryGetValue(cameraId, out var feed))
		{
			// Only a camera with no feed yet waits for its connection; an existing feed answers at
			// once from its latest frame or waits for the first one.
			if (!await WaitUntilStartedAsync(cameraId))
				return null;

			// The camera may have become The active one and gotten its own feed while we waited.
			if (_feeds.TryGetValue(cameraId, out var activated))
			{
				activated.LastRequested = DateTime.UtcNow;
				return await activated.LatestAsync(FirstFrameTimeout);
			}

			var model = _repository.Get(cameraId);
			if (model == null)
				return null;

			// The width is capped at MaxWidth (640) whatever the caller asks, so a request for
			// 1920 still yields a feed at most 640 px wide.
			feed = new Feed(cameraId, model, Math.Min(maxWidth, MaxWidth));
			_feeds[cameraId] = feed;
			_logger.Info(
				"[Remote] Snapshot feed started for camera {0} ({1} px wide, {2} feed(s))",
				Short(cameraId),
				Math.Min(maxWidth, MaxWidth),
				_feeds.Count);

			EnsureSweep();
		}

		// Every request refreshes LastRequested, which the sweep compares against IdleTimeout to
		// decide when the feed is torn down.
		feed.LastRequested = DateTime.UtcNow;
		return await feed.LatestAsync(FirstFrameTimeout);
	}

	/// Waits for a camera that's running locally to exist and to have come up - a fresh
	/// RTSP session or DJI rig is still mid-connect when the queried camera list first reports it - so the
	/// first snapshot request made right after the remote app opens the stream doesn't fail for a frame that's
	/// moments away. False if the camera isn't running at all or isn't coming up within StartTimeout.
	private async Task<bool> WaitUntilStartedAsync(Guid cameraId)
	{
		var deadline = DateTime.UtcNow + StartTimeout;
		var waited = false;

		while (true)
		{
			// The camera is looked up again on every pass because its state changes while we wait;
			// a camera that disappears ends the wait at once.
			var model = _repository.ActiveCameras.FirstOrDefault(c => c.CameraId == cameraId);
			if (model == null)
			{
				_logger.Debug("[Remote] Snapshot of camera {0}: not running (no phone or grid holds it)", Short(cameraId));
				return false; // nothing is feeding this camera (no phone or grid holds it)
			}

			if (model.State == CaptureStatus.Started)
			{
				if (waited)
					_logger.Debug("[Remote] Snapshot of camera {0}: waited {1:F1} s for it to connect", Short(cameraId), (StartTimeout - (deadline - DateTime.UtcNow)).TotalSeconds);
				return true;
			}

			// Only Connecting is worth waiting on; any other state fails right away, and
			// Connecting fails once the deadline passes.
			if (model.State != CaptureStatus.Connecting || DateTime.UtcNow > deadline)
			{
				if (model.State != CaptureStatus.Connecting)
					_logger.Debug("[Remote] Snapshot of camera {0}: camera is {1}", Short(cameraId), model.State);
				else
					_logger.Info("[Remote] Snapshot of camera {0}: still connecting after {1:F0} s", Short(cameraId), StartTimeout.TotalSeconds);

				return false;
			}

			waited = true;
			// Polls every 100 ms, so StartTimeout of 10 s allows about 100 checks.
			await Task.Delay(100);
		}
	}

	/// <summary>
	/// First 8 hex digits of the id, enough to tell cameras apart in the log.
	/// </summary>
	private static string Short(Guid id) =>
		id.ToString("N").Substring(0, 8);

	private void EnsureSweep()
	{
		if (_sweep != null) return;

		// The timer runs only while feeds exist; it stops itself once the last feed is removed and
		// is recreated by the next new feed.
		_sweep = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
		_sweep.Tick += async (_, _) =>
		{
			// ToList snapshots the idle feeds so the dictionary can be changed while iterating.
			foreach (var (id, feed) in _feeds.Where(f => DateTime.UtcNow - f.Value.LastRequested > IdleTimeout).ToList())
			{
				_feeds.Remove(id);
				_logger.Info(
					"[Remote] Snapshot feed of camera {0} stopped: no request for {1:F0} s",
					Short(id),
					IdleTimeout.TotalSeconds);

				// The feed is removed from the dictionary before the awaits, so a request arriving
				// meanwhile starts a fresh feed instead of getting one being disposed.
				await feed.DisposeAsync();
				// The per-model refcount is what keeps the repository's acquire
				// reference alive; release ours now that the last consumer is gone.
				await _repository.ReleaseCamera(id);
			}

			if (_feeds.Count == 0)
			{
				_sweep?.Stop();
				_sweep = null;
			}
		};
		_sweep.Start();
	}

	private sealed class Feed : IAsyncDisposable
	{
		private readonly Guid _cameraId;
		private readonly IVideoBranch _branch;
		private readonly int _maxWidth;
		private byte[]? _jpeg;
		private int _busy;
		private readonly TaskCompletionSource _first = new(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly ExtractedFrameData _frame = new();

		public DateTime LastRequested { get; set; }

		public Feed(Guid cameraId, LiveCameraModel model, int maxWidth)
		{
			_cameraId = cameraId;
			_maxWidth = maxWidth;

			// 16:9 default box; the real aspect ratio is fitted by Fit.
			_branch = model.RequestVideoBranch(
				new Size(maxWidth, maxWidth * 9 / 16),
				"RGBA",
				false,
				null,
				"photo",
				true);

			_branch.MinFrameInterval = FrameInterval;
			// The default cap sizes assume a player physically displaying the frame; a snapshot is scaled
			// down to maxWidth on this machine anyway, so the feed may as well arrive at thumbnail size
			// instead of full sensor size.
			_branch.OutputSizeSelector = Fit;
			_branch.FrameReceived += OnFrame;
		}

		/// The widest 2px-aligned box with the source's aspect ratio that fits within the requested maxWidth.
		private Size Fit(Size source)
		{
			// An unknown source size falls back to the same 16:9 box the branch was requested
			// with.
			if (source.Width <= 0 || source.Height <= 0)
				return new Size(_maxWidth, _maxWidth * 9 / 16);

			var w = Math.Min(_maxWidth, source.Width);
			var h = (int)Math.Round(source.Height * (double)w / source.Width);
			// Width and height are rounded down to even numbers, with height at least 2; e.g. a
			// 1920x1080 source with max 640 gives 640x360, and 640x481 gives 640x480.
			return new Size(w & ~1, Math.Max(2, h & ~1));
		}

		public async Task<byte[]?> LatestAsync(TimeSpan timeout)
		{
			var jpeg = Volatile.Read(ref _jpeg);
			if (jpeg != null) return jpeg;

			// Right after the feed starts the pipeline takes a moment to produce the first frame.
			await Task.WhenAny(_first.Task, Task.Delay(timeout));
			var result = Volatile.Read(ref _jpeg);
			if (result == null)
				_logger.Info("[Remote] Snapshot of camera {0}: no frame within {1:F0} s", _cameraId.ToString("N").Substring(0, 8), timeout.TotalSeconds);
			return result;
		}

		private void OnFrame(object? sender, GstNewSampleArgs e)
		{
			// Drops frames that arrive while one is still being encoded instead of queueing them;
			// only the newest JPEG matters.
			if (Interlocked.Exchange(ref _busy, 1) != 0)
				return;

			try
			{
				if (e.Sample.IsPreroll || !e.Sample.ExtractFrame(_frame) || _frame.IsEmpty)
					return;

				var info = new SKImageInfo(_frame.Width, _frame.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
				// Row stride is width times 4 because the branch delivers RGBA, 4 bytes per pixel.
				using var pixmap = new SKPixmap(info, _frame.Data, _frame.Width * 4);
				using var data = pixmap.Encode(SKEncodedImageFormat.Jpeg, 75);

				if (data != null)
				{
					// A fresh array is published whole, so readers always see a complete JPEG and
					// never a half-written one.
					Volatile.Write(ref _jpeg, data.ToArray());
					_first.TrySetResult();
				}
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "[Remote] Snapshot of camera {0} failed", _cameraId);
			}
			finally
			{
				Volatile.Write(ref _busy, 0);
			}
		}

		public async ValueTask DisposeAsync()
		{
			// Unsubscribing first stops new callbacks before the branch and frame buffer are
			// released.
			_branch.FrameReceived -= OnFrame;
			await _branch.DisposeAsync();

			// Wait out a callback that may still be encoding, so the frame buffer can be disposed cleanly.
			while (Volatile.Read(ref _busy) != 0)
				await Task.Delay(5);

			_frame.Dispose();
		}
	}
}
