using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalteRex.Gui.Training.ViewModels;

/// <summary>One detection box with its label and confidence.</summary>
public sealed record PhotoDetection(System.Drawing.RectangleF Rect, string Label, double Confidence);

/// <summary>One image of a photo dataset. Thumbnails decode lazily on request.</summary>
public partial class PhotoItemViewModel : ObservableObject, IDisposable
{
	private const int ThumbnailWidth = 240;

	private bool _loading;
	private bool _disposed;
	private IReadOnlyList<PhotoDetection> _allDetections = [];

	/// <param name="root">Dataset folder — <see cref="RelativePath"/> is derived from it.</param>
	public PhotoItemViewModel(string path, string root)
	{
		Path = path;
		FileName = System.IO.Path.GetFileName(path);
		RelativePath = System.IO.Path.GetRelativePath(root, path);
	}

	public string Path { get; }
	public string FileName { get; }
	public string RelativePath { get; }

	[ObservableProperty] public partial Bitmap? Thumbnail { get; set; }
	[ObservableProperty] public partial IReadOnlyList<PhotoDetection> Detections { get; set; } = [];

	/// <summary>True once <see cref="SetResult"/> attached a real inference result.</summary>
	[ObservableProperty] public partial bool HasRun { get; set; }

	/// <summary>Non-null when the image could not be read or inferred.</summary>
	[ObservableProperty] public partial string? Error { get; set; }

	public double InferenceMs { get; private set; }

	public bool HasDetections => Detections.Count > 0;

	/// <summary>Badge text — empty until a result exists, <c>error</c> on failure.</summary>
	public string BadgeText => Error != null ? "error" : HasRun ? $"{Detections.Count}" : string.Empty;

	public bool ShowBadge => HasRun || Error != null;

	/// <summary>One line describing WHAT was found (vs <see cref="RelativePath"/>, the WHERE).</summary>
	public string Summary
	{
		get
		{
			if (Error != null) return Error;
			if (!HasRun) return "Not run yet";
			if (Detections.Count == 0) return $"Nothing detected ({InferenceMs:0} ms)";
			// For example, two "car" and one "dog" give "car ×2, dog (12 ms)". OrderByDescending
			// is stable, so labels with equal counts keep the order in which they were first seen.
			var parts = Detections.GroupBy(d => d.Label)
				.OrderByDescending(g => g.Count())
				.Select(g => g.Count() == 1 ? g.Key : $"{g.Key} ×{g.Count()}");
			return $"{string.Join(", ", parts)} ({InferenceMs:0} ms)";
		}
	}

	/// <summary>The WHERE line (<see cref="RelativePath"/>) plus the WHAT line (<see cref="Summary"/>).</summary>
	public string Tooltip => $"{RelativePath}\n{Summary}";

	/// <summary>Attach an inference result (<paramref name="detections"/> null = the image could not be read or inferred) and re-apply the confidence cut.</summary>
	public void SetResult(IReadOnlyList<PhotoDetection>? detections, double inferenceMs, double confidence)
	{
		// InferenceMs raises no change event of its own. Summary and Tooltip pick it up through
		// the notifications in ApplyConfidence.
		InferenceMs = inferenceMs;
		if (detections == null)
		{
			_allDetections = [];
			Error = "Could not read or infer this image";
			// A failed run is not a run. The badge still shows because Error is set.
			HasRun = false;
		}
		else
		{
			_allDetections = detections;
			Error = null;
			HasRun = true;
		}
		ApplyConfidence(confidence);
	}

	/// <summary>Forget any result and return to the not-run state.</summary>
	public void ClearResult()
	{
		_allDetections = [];
		Error = null;
		HasRun = false;
		ApplyConfidence(1.0);
	}

	/// <summary>Re-apply the confidence cut to the attached detections — no re-inference.</summary>
	public void ApplyConfidence(double confidence)
	{
		// The cut is inclusive: a confidence of 0.5 keeps a detection scored exactly 0.5. The
		// derived properties are raised by hand because none of them notify themselves.
		Detections = _allDetections.Where(d => d.Confidence >= confidence).ToList();
		OnPropertyChanged(nameof(HasDetections));
		OnPropertyChanged(nameof(BadgeText));
		OnPropertyChanged(nameof(ShowBadge));
		OnPropertyChanged(nameof(Summary));
		OnPropertyChanged(nameof(Tooltip));
	}

	/// <summary>
	/// Decode the thumbnail off the UI thread (<paramref name="throttle"/> bounds how many decode at once),
	/// downscaled to a fixed width.
	/// Safe to call repeatedly — returns immediately once loaded or loading.
	/// </summary>
	public async Task EnsureThumbnailAsync(SemaphoreSlim throttle)
	{
		if (Thumbnail != null || _loading || _disposed) return;
		// The flag is set before the first await, so a second call made while this one waits
		// returns early at the guard above.
		_loading = true;
		await throttle.WaitAsync();
		try
		{
			// This catches a Dispose that happened while waiting for a throttle slot, so no decode
			// is started.
			if (_disposed) return;
			var bmp = await Task.Run(() =>
			{
				try
				{
					using var stream = File.OpenRead(Path);
					return Bitmap.DecodeToWidth(stream, ThumbnailWidth, BitmapInterpolationMode.MediumQuality);
				}
				catch
				{
					return null;
				}
			});
			// A failed decode leaves Thumbnail null and sets no Error, so a later call tries
			// again.
			if (bmp == null) return;
			// Dispose ran while the decode was in flight. Nothing else holds this bitmap, so it is
			// freed here.
			if (_disposed)
			{
				bmp.Dispose();
				return;
			}
			Thumbnail = bmp;
		}
		finally
		{
			throttle.Release();
			_loading = false;
		}
	}

	/// <summary>Drop the decoded thumbnail. Re-created by EnsureThumbnailAsync.</summary>
	public void ReleaseThumbnail()
	{
		var old = Thumbnail;
		Thumbnail = null;
		// Disposal is posted rather than done inline so that views bound to Thumbnail can react to
		// the null first and stop drawing the old bitmap before it is freed.
		if (old != null) Dispatcher.UIThread.Post(old.Dispose, DispatcherPriority.Background);
	}

	public void Dispose()
	{
		_disposed = true;
		ReleaseThumbnail();
	}
}
