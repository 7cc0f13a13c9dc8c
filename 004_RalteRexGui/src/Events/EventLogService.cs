/*
 * Keeps a log of camera events and the detection records that go with their recordings. A
 * CameraEvent carries the detections that triggered it, which FrameRegion describes as a region of
 * the frame and a direction of travel. The DTO classes give predictions, polygons and motion grids
 * a JSON-friendly form and rebuild the runtime types from it. EventLogService keeps up to 2000
 * events in a locked in-memory list and loads them once through Initialize. Each change writes a
 * snapshot to event-log.json in the config folder on a background task and then raises EventAdded
 * or EventUpdated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Clipper2Lib;

using RalteRex.Common.Configuration;
using RalteRex.Common.Helpers;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;

using NLog;

namespace RalteRex.Gui.Events;

public class CameraEvent
{
	public Guid Id { get; set; } = Guid.NewGuid();

	public DateTime Timestamp { get; set; }

	public Guid CameraId { get; set; }

	public string CameraName { get; set; } = string.Empty;

	public List<string> EventTypes { get; set; } = [];

	public List<string> ObjectTypes { get; set; } = [];

	public List<EventDetectionInfo> Detections { get; set; } = [];

	// Recorded event footage, attached once recording has finished.
	// DetectionsPath is the track of per-frame detections and motion.
	public string? VideoPath { get; set; }

	public string? DetectionsPath { get; set; }
}

public class EventDetectionInfo
{
	public string Label { get; set; } = string.Empty;

	public string Region { get; set; } = string.Empty;

	public string Direction { get; set; } = string.Empty;
}

// Where a detection sits in the frame, as a named region.
public static class FrameRegion
{
	/// <summary>
	/// Below this the movement is treated as stationary.
	/// </summary>
	private const float MovementThreshold = 0.004f;

	/// <summary>
	/// Splits each axis of a 0..1 coordinate into thirds and joins the two parts. For example,
	/// (0.1, 0.9) gives "bottom-left", (0.5, 0.1) gives "top" and (0.5, 0.5) gives "center"; a
	/// value of exactly 1/3 or 2/3 counts as the middle third.
	/// </summary>
	public static string Describe(float centerX, float centerY)
	{
		string vertical = centerY < 1f / 3 ? "top" : centerY > 2f / 3 ? "bottom" : "";
		string horizontal = centerX < 1f / 3 ? "left" : centerX > 2f / 3 ? "right" : "";

		if (vertical == "" && horizontal == "")
		{
			return "center";
		}

		if (vertical == "")
		{
			return horizontal;
		}

		if (horizontal == "")
		{
			return vertical;
		}

		return vertical + "-" + horizontal;
	}

	/// <summary>
	/// Where the movement came from and where it is heading, as "top-left to bottom-right".
	/// Null when there is no movement to speak of.
	/// </summary>
	public static string? DescribeMovement(float velocityX, float velocityY)
	{
		// A speed below MovementThreshold counts as no movement and gives null instead of a
		// direction.
		if (MathF.Sqrt(velocityX * velocityX + velocityY * velocityY) < MovementThreshold)
		{
			return null;
		}

		// The origin is the reverse of the velocity. For velocity (1, 1), DirectionName gives
		// "bottom-right" for 45°, and the reverse (-1, -1) gives -135°, which becomes 225° and
		// then "top-left", so the result is "top-left to bottom-right".
		return DirectionName(-velocityX, -velocityY) + " to " + DirectionName(velocityX, velocityY);
	}

	private static string DirectionName(float vx, float vy)
	{
		// Because 90° maps to "bottom", y grows downward as in image coordinates.
		float angle = MathF.Atan2(vy, vx) * 180f / MathF.PI;

		if (angle < 0)
		{
			angle += 360;
		}

		string[] sectors = ["right", "bottom-right", "bottom", "bottom-left", "left", "top-left", "top", "top-right"];

		// Rounds to the nearest 45° sector. The % 8 folds angles near 360 back to "right", so 350°
		// gives 7.78, which rounds to 8 and becomes index 0.
		return sectors[(int)Math.Round(angle / 45f) % 8];
	}
}

// A record of what the detector saw while an event was recorded.
public class EventDetectionTrack
{
	public List<DetectionFrameDto> Frames { get; set; } = [];

	// Zones and detection areas of the camera's configuration.
	public List<CameraZone> Zones { get; set; } = [];

	public List<CameraRect> DetectionAreas { get; set; } = [];

	// The motion grid, as sampled for each detection pass.
	public List<MotionGridDto> MotionGrids { get; set; } = [];

	public IReadOnlyList<MotionGridData> ToMotionGrids() => [.. MotionGrids.Select(g => g.ToMotionGrid())];
}

public class DetectionFrameDto
{
	// Seconds from the start of the recording.
	public double OffsetSeconds { get; set; }

	public List<PredictionDto> Predictions { get; set; } = [];

	/// <summary>
	/// The DTO stores no frame time or size, so the result carries null and Size.Empty for them.
	/// </summary>
	public DetectionResult ToDetectionResult()
	{
		return new DetectionResult
		{
			FrameTimestamp = null,
			FrameSize = Size.Empty,
			Predictions = [.. Predictions.Select(p => p.ToPrediction())],
		};
	}
}

public class PredictionDto
{
	public float X { get; set; }

	public float Y { get; set; }

	public float Width { get; set; }

	public float Height { get; set; }

	public string Label { get; set; } = string.Empty;

	public double Confidence { get; set; }

	public int TrackId { get; set; } = -1;

	public float MotionRate { get; set; }

	public bool IsActive { get; set; }

	// Intersection polygons as plain x/y pairs.
	public List<List<PointDto>> Intersections { get; set; } = [];

	/// <summary>
	/// A prediction with null Intersections is stored as an empty list, so the JSON always has the
	/// field.
	/// </summary>
	public static PredictionDto FromPrediction(Prediction p)
	{
		return new PredictionDto
		{
			X = p.Rect.X,
			Y = p.Rect.Y,
			Width = p.Rect.Width,
			Height = p.Rect.Height,
			Label = p.Label,
			Confidence = p.Confidence,
			TrackId = p.TrackId,
			MotionRate = p.MotionRate,
			IsActive = p.IsActive,
			Intersections = p.Intersections?.Select(path => path.Select(pt => new PointDto { X = pt.x, Y = pt.y }).ToList()).ToList()
				?? [],
		};
	}

	/// <summary>
	/// Rebuilds each stored polygon point by point into Clipper paths. An empty list gives an empty
	/// PathsD rather than null.
	/// </summary>
	public Prediction ToPrediction()
	{
		var paths = new PathsD();
		foreach (var path in Intersections)
		{
			var polygon = new PathD();
			foreach (var pt in path)
			{
				polygon.Add(new PointD(pt.X, pt.Y));
			}
			paths.Add(polygon);
		}

		return new Prediction
		{
			Rect = new RectangleF(X, Y, Width, Height),
			Label = Label,
			Confidence = Confidence,
			TrackId = TrackId,
			MotionRate = MotionRate,
			IsActive = IsActive,
			Intersections = paths,
		};
	}
}

public class PointDto
{
	public double X { get; set; }

	public double Y { get; set; }
}

public class MotionGridDto
{
	public int Columns { get; set; }

	public int Rows { get; set; }

	// The cells, row by row.
	public float[] Cells { get; set; } = [];

	public static MotionGridDto FromMotionGrid(MotionGridData grid)
	{
		// Cells are laid out row-major, while the grid indexer takes the column first. With 4
		// columns, cell (c=1, r=2) goes to index 2*4+1 = 9.
		MotionGridDto dto = new() { Columns = grid.Columns, Rows = grid.Rows, Cells = new float[grid.Columns * grid.Rows] };

		for (int r = 0; r < grid.Rows; r++)
		{
			for (int c = 0; c < grid.Columns; c++)
			{
				dto.Cells[r * grid.Columns + c] = grid[c, r];
			}
		}

		return dto;
	}

	public MotionGridData ToMotionGrid()
	{
		MotionGridData grid = new(Columns, Rows);

		for (int r = 0; r < Rows; r++)
		{
			for (int c = 0; c < Columns; c++)
			{
				int i = r * Columns + c;
				// A Cells array shorter than Columns*Rows is tolerated. Cells past its end keep
				// the value the new grid starts with.
				if (i < Cells.Length)
				{
					grid[c, r] = Cells[i];
				}
			}
		}

		return grid;
	}
}

public class EventLogService
{
	/// <summary>
	/// Caps the list. Once it is exceeded, the entries added earliest are dropped, whatever their
	/// timestamps.
	/// </summary>
	private const int MaxEvents = 2000;

	/// <summary>
	/// Guards _events. Save calls and event handlers run outside it, so handlers never run while
	/// the lock is held.
	/// </summary>
	private readonly object _lock = new();

	private readonly List<CameraEvent> _events = [];

	private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

	private bool _initialized;

	private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

	public event EventHandler<CameraEvent>? EventAdded;

	public event EventHandler<CameraEvent>? EventUpdated;

	public void Initialize()
	{
		// Only the first call loads. Later calls return at once, even if that first load failed.
		if (_initialized)
		{
			return;
		}

		_initialized = true;

		try
		{
			// A null result adds nothing. A read or parse failure is logged and leaves the list as
			// it was.
			List<CameraEvent>? loaded = AtomicFile.Load<List<CameraEvent>>(GetFilePath(), json => JsonSerializer.Deserialize<List<CameraEvent>>(json, _jsonOptions));

			if (loaded is not null)
			{
				lock (_lock)
				{
					_events.AddRange(loaded);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to load event log");
		}
	}

	public IReadOnlyList<CameraEvent> GetEvents()
	{
		lock (_lock)
		{
			// Returns a copy sorted newest first, so callers can enumerate it while other threads
			// change the log.
			return [.. _events.OrderByDescending(e => e.Timestamp)];
		}
	}

	public CameraEvent Add(CameraEvent cameraEvent)
	{
		lock (_lock)
		{
			_events.Add(cameraEvent);

			if (_events.Count > MaxEvents)
			{
				// Trims from the front. For example, at 2001 entries one entry is removed, the one
				// added earliest.
				_events.RemoveRange(0, _events.Count - MaxEvents);
			}
		}

		// Save takes the lock itself, so it has to run after the lock above is released.
		Save();

		EventAdded?.Invoke(this, cameraEvent);

		return cameraEvent;
	}

	// Attach the recorded clip to an event once recording has finished.
	public void AttachVideo(Guid eventId, string videoPath, string? detectionsPath = null)
	{
		CameraEvent? updated = null;

		lock (_lock)
		{
			// An unknown id changes nothing, so no save happens and no event is raised.
			var camera = _events.FirstOrDefault(e => e.Id == eventId);

			if (camera is not null)
			{
				camera.VideoPath = videoPath;
				// Always overwrites, so a call without detectionsPath clears any path stored
				// earlier.
				camera.DetectionsPath = detectionsPath;
				updated = camera;
			}
		}

		if (updated is not null)
		{
			Save();
			EventUpdated?.Invoke(this, updated);
		}
	}

	/// <summary>
	/// Removes the given events and their recorded footage from disk.
	/// </summary>
	/// <returns>How many were removed.</returns>
	public async Task<int> RemoveAsync(IReadOnlyCollection<Guid> ids)
	{
		if (ids.Count == 0)
		{
			return 0;
		}

		// A set makes each lookup cheap, and duplicate ids in the input collapse into one.
		HashSet<Guid> wanted = [.. ids];
		List<CameraEvent> removed;

		lock (_lock)
		{
			removed = [.. _events.Where(e => wanted.Contains(e.Id))];

			foreach (CameraEvent ev in removed)
			{
				_events.Remove(ev);
			}
		}

		if (removed.Count == 0)
		{
			return 0;
		}

		// The trimmed log is saved before any files are deleted, so a failed deletion never leaves
		// a listed event without its files.
		Save();

		// Deletes files off the calling thread. Along with the clip and detection track it deletes
		// the thumbnail, whose path is the video path plus ".thumb.jpg".
		await Task.Run(() =>
		{
			foreach (CameraEvent ev in removed)
			{
				DeleteFile(ev.VideoPath);
				DeleteFile(ev.DetectionsPath);
				DeleteFile(ev.VideoPath is not null ? ev.VideoPath + ".thumb.jpg" : null);
			}
		});

		_logger.Info("[USER_ACTION] Deleted {0} event(s) and their recordings", removed.Count);

		return removed.Count;
	}

	/// <summary>
	/// Null or empty paths and files that are already gone are skipped. A failure is only logged as
	/// a warning, so the remaining files are still tried.
	/// </summary>
	private static void DeleteFile(string? path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return;
		}

		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception ex)
		{
			_logger.Warn(ex, "Failed to delete {0} while removing an event", path);
		}
	}

	/// <summary>
	/// Empties the log only; recordings on disk are left in place.
	/// </summary>
	public void Clear()
	{
		lock (_lock)
		{
			_events.Clear();
		}

		Save();
	}

	/// <summary>
	/// Copies the list under the lock and then serializes and writes it on a background task that
	/// nobody awaits. The caller returns before the file is written, and write errors are only
	/// logged.
	/// </summary>
	private void Save()
	{
		List<CameraEvent> snapshot;

		lock (_lock)
		{
			snapshot = [.. _events];
		}

		_ = Task.Run(() =>
		{
			try
			{
				// Creates the config folder if it is missing, so the write does not fail on first
				// run.
				Directory.CreateDirectory(EnvHelper.GetConfigPath());
				string json = JsonSerializer.Serialize(snapshot, _jsonOptions);

				AtomicFile.WriteAllText(GetFilePath(), json);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to save event log");
			}
		});
	}

	private static string GetFilePath()
	{
		return Path.Combine(EnvHelper.GetConfigPath(), "event-log.json");
	}
}
