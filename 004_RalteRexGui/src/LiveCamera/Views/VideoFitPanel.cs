/*
 * Lays out every child in one shared rectangle sized from the video aspect ratio and fit mode.
 * Measure claims the whole available space, and arrange computes the rectangle in GetVideoRect. In
 * Auto mode, ResolveAuto picks Stretch or Fit by comparing the video aspect with a reference tile
 * aspect. A change to any of the three properties triggers a new arrange.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using RalteRex.Gui.Configuration;


namespace RalteRex.Gui.LiveCamera.Views;


public class  VideoFitPanel:Panel
{
	public static readonly StyledProperty<VideoFitMode> FitModeProperty =
		AvaloniaProperty.Register<VideoFitPanel, VideoFitMode>(nameof(FitMode), VideoFitMode.Auto);

	public static readonly StyledProperty<double> AspectRatioProperty =
		AvaloniaProperty.Register<VideoFitPanel, double>(nameof(AspectRatio));

	public static readonly StyledProperty<double> ReferenceTileAspectRatioProperty =
		AvaloniaProperty.Register<VideoFitPanel, double>(nameof(ReferenceTileAspectRatio));

	/// <summary>
	/// Largest ratio between the two aspects that still counts as close; 16:9 against 4:3 gives
	/// 1.33, so Fit.
	/// </summary>
	private const double AutoStretchTolerance = 1.15;

	static VideoFitPanel()
	{
		AffectsArrange<VideoFitPanel>(FitModeProperty, AspectRatioProperty, ReferenceTileAspectRatioProperty);
	}

	// 0 means "reference tile aspect ratio not yet known".
	public double ReferenceTileAspectRatio
	{
		get => GetValue(ReferenceTileAspectRatioProperty);
		set => SetValue(ReferenceTileAspectRatioProperty, value);
	}

	public VideoFitMode FitMode
	{
		get => GetValue(FitModeProperty);
		set => SetValue(FitModeProperty, value);
	}

	public double AspectRatio
	{
		get => GetValue(AspectRatioProperty);
		set => SetValue(AspectRatioProperty, value);
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		foreach (var child in Children)
			child.Measure(availableSize);

		// Infinite space is reported as 0, since a desired size may not be infinite.
		return new Size(
			double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
			double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var rect = GetVideoRect(finalSize);
		foreach (var child in Children)
			child.Arrange(rect);

		return finalSize;
	}

	private Rect GetVideoRect(Size size)
	{
		var aspect = AspectRatio;

		// No aspect ratio or empty size -> no constraint.
		if (aspect <= 0 || size.Width <= 0 || size.Height <= 0)
			return new Rect(size);

		var mode = FitMode == VideoFitMode.Auto
			? ResolveAuto(aspect, size)
			: FitMode;

		if (mode == VideoFitMode.Stretch)
			return new Rect(size);

		// Holds the width the video would take at full panel height; e.g. 1000x500 with aspect
		// 1.78 gives 889, which fits, so Fit yields 889x500 at x=56, while any other mode fills
		// the width as 1000x562.5 at y=-31.
		var targetHeight = size.Height * aspect;
		var fitHeight = targetHeight <= size.Width;

		var dest = mode == VideoFitMode.Fit == fitHeight
			? new Size(targetHeight, size.Height)
			: new Size(size.Width, size.Width / aspect);

		var x = Math.Round((size.Width - dest.Width) / 2);
		var y = Math.Round((size.Height - dest.Height) / 2);
		return new Rect(new Point(x, y), dest);
	}

	// Stretch when the video's aspect ratio is close to the reference tile's, otherwise fit.
	private VideoFitMode ResolveAuto(double videoAspect, Size size)
	{
		var reference = ReferenceTileAspectRatio > 0
			? ReferenceTileAspectRatio
			: size.Width / size.Height;

		return Math.Max(reference, videoAspect) / Math.Min(reference, videoAspect) <= AutoStretchTolerance
			? VideoFitMode.Stretch
			: VideoFitMode.Fit;
	}
}
