using System.Globalization;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Gstreamer;

namespace RalteRex.Gui.LiveCamera.Views;

/// <summary>
///     Draws the camera's detection overlay onto the live video: zone polygons, detection areas,
///     motion grid cells and detected object boxes, and lets a tracked detection be selected by clicking it.
/// </summary>
public class DetectionOverlayControl : Control, ICustomHitTest
{
	public static readonly StyledProperty<IVideoControlSource?> VideoSourceProperty =
		AvaloniaProperty.Register<DetectionOverlayControl, IVideoControlSource?>(nameof(VideoSource));

	private const double MinHitTargetPixels = 22;
	private const double HitSlopPixels      = 4;
	private IVideoControlSource? _videoSource;
	private int _invalidateQueued; // 0/1 -- a dispatched invalidate is already pending

	public IVideoControlSource? VideoSource
	{
		get => GetValue(VideoSourceProperty);
		set => SetValue(VideoSourceProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		if (change.Property == VideoSourceProperty)
			Subscribe(change.OldValue as IVideoControlSource, change.NewValue as IVideoControlSource);

		base.OnPropertyChanged(change);
	}

	private void Subscribe(IVideoControlSource? oldValue, IVideoControlSource? newValue)
	{
		// Unhooking the old source keeps it from repainting this control after it has been
		// replaced.
		if (oldValue != null)
			oldValue.OverlayChanged -= OnOverlayChanged;
		// The field mirrors the property so hit tests, pointer handling and rendering read the
		// source without a styled-property lookup.
		_videoSource = newValue;
		if (newValue != null)
			newValue.OverlayChanged += OnOverlayChanged;
		QueueInvalidateVisual();
	}

	private void OnOverlayChanged(object? sender, EventArgs e) => QueueInvalidateVisual();

	// Detections / selection can change on a background thread; coalesce repaints onto the UI thread.
	private void QueueInvalidateVisual()
	{
		if (Dispatcher.UIThread.CheckAccess())
		{
			// A direct UI-thread invalidate also clears the flag, so a repaint posted before it
			// still runs but later background callers are free to post again.
			System.Threading.Interlocked.Exchange(ref _invalidateQueued, 0);
			InvalidateVisual();
			return;
		}

		// Off the UI thread the flag goes 0 to 1 once; later callers see 1 and return, so a burst
		// of overlay events yields a single posted invalidate until the UI thread clears the flag.
		if (System.Threading.Interlocked.Exchange(ref _invalidateQueued, 1) != 0)
			return; // a dispatched invalidate is already pending -- don't pile up more

		Dispatcher.UIThread.Post(() =>
		{
			// The flag is cleared before invalidating, so an overlay change arriving during this
			// repaint posts a fresh one instead of being dropped.
			System.Threading.Interlocked.Exchange(ref _invalidateQueued, 0);
			InvalidateVisual();
		}, DispatcherPriority.Render);
	}

	/// <summary>
	///     Only hits where a tracked detection is, so clicks elsewhere pass through to the controls underneath.
	/// </summary>
	public bool HitTest(Point point) => FindDetectionAt(point).HasValue;

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);

		var source = _videoSource;
		// Only a left-button press selects; other buttons leave the selection and the event
		// untouched.
		if (source is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			return;

		var hit = FindDetectionAt(e.GetPosition(this));
		if (hit is null)
			return; // Empty click -- leave the selection alone.

		// Clicking the already selected track clears the selection; clicking any other track
		// replaces it.
		source.SelectDetection(Nullable.Equals(source.SelectedDetection, hit) ? null : hit);
		e.Handled = true;
		InvalidateVisual();
	}

	/// <summary>Smallest tracked detection whose hit area (in normalized source coords) contains the pointer.</summary>
	private DetectionSelection? FindDetectionAt(Point point)
	{
		var source = _videoSource;
		// Hit testing returns nothing whenever Render would draw nothing, so invisible boxes
		// cannot take clicks.
		if (source is null || source.IsDrawingSupressed || !source.IsConnected ||
		    Bounds.Width <= 0 || Bounds.Height <= 0)
			return null;

		// Hit tests run in normalized 0..1 coordinates, the same space as prediction rectangles;
		// the Bounds checks above rule out dividing by zero.
		var x = (float)(point.X / Bounds.Width);
		var y = (float)(point.Y / Bounds.Height);

		DetectionSelection? best = null;

		// Detection order within a layer is model-dependent (not ascending size), so track the
		// smallest containing box explicitly rather than stopping at the first hit.
		var bestArea = double.MaxValue;
		foreach (var layer in source.DetectionLayers)
		{
			var predictions = layer.CurrentDetections?.Predictions;
			if (predictions is null)
				continue;

			foreach (var prediction in predictions)
			{
				// Detections without a track (negative TrackId) can never be selected, since a
				// selection is keyed by layer name and track id.
				if (prediction.TrackId < 0 || !HitArea(prediction.Rect).Contains(x, y))
					continue;

				// The cursor can cover several boxes; keep the smallest one so the innermost object gets selected.
				var area = (double)prediction.Rect.Width * prediction.Rect.Height;
				if (area < bestArea)
				{
					bestArea = area;
					best = new DetectionSelection(layer.Name, prediction.TrackId);
				}
			}
		}

		return best;
	}

	private DetectionRenderer _detectionRenderer = new();

	private System.Drawing.RectangleF HitArea(System.Drawing.RectangleF rect)
	{
		// The slop is computed in pixels and divided back into normalized units. Example: a
		// 0.01-wide box on a 1000 px control is 10 px, so (22 - 10) / 2 + 4 = 10 px per side, 0.01
		// in normalized units, giving a 30 px target.
		var horizontalSlop = (Math.Max(MinHitTargetPixels - rect.Width * Bounds.Width, 0) / 2 + HitSlopPixels) / Bounds.Width;
		// Same rule vertically, against the control's height so non-square views keep a square
		// pixel target.
		var verticalSlop = (Math.Max(MinHitTargetPixels - rect.Height * Bounds.Height, 0) / 2 + HitSlopPixels) / Bounds.Height;
		return System.Drawing.RectangleF.Inflate(rect, (float)horizontalSlop, (float)verticalSlop);
	}

	public override void Render(DrawingContext context)
	{
		base.Render(context);

		if (_videoSource is null || _videoSource.IsDrawingSupressed || !_videoSource.IsConnected)
			return;

		// While zones / detection-areas are being edited, the editor paints them, so no snapshot polygon underneath.
		if (!_videoSource.AreZonesEdited)
			_detectionRenderer.RenderZones(context, _videoSource.Zones, Bounds);

		// The configured marker style always applies, whether or not the area editor is showing handles.
		_detectionRenderer.BoxStyle = _videoSource.DetectionBoxStyle;

		if (!_videoSource.AreDetectionAreasEdited)
			_detectionRenderer.RenderDetectionAreas(context, _videoSource.DetectionAreas, Bounds);

		_detectionRenderer.RenderMotionGrids(context, _videoSource.MotionGrids, Bounds);

		var selection = _videoSource.SelectedDetection;
		var foundSelected = false;
		foreach (var layer in _videoSource.DetectionLayers)
		{
			if (layer.CurrentDetections is null)
				continue;

			// The selected track id is only passed to the layer the selection names, so the same
			// track id in another layer is not highlighted.
			var selectedTrackId = selection is { } current && current.LayerName == layer.Name ? current.TrackId : (int?)null;
			foundSelected |= _detectionRenderer.RenderDetections(context, layer.CurrentDetections.Predictions, Bounds, selectedTrackId);
		}

		// Selection survives an occlusion (so the next rendered frame still highlights it), but be
		// visible about the gap: if it isn't in any layer's current predictions, say so.
		if (selection is { } sel && !foundSelected)
			_detectionRenderer.RenderLostSelection(context, sel.TrackId, Bounds);
	}
}

/// <summary>
///     Custom drawing primitives for the live camera detection overlay.
/// </summary>
public class DetectionRenderer
{
	private const double AreaMarkThickness = 3;

	private readonly Avalonia.Media.IBrush _detectionActiveBrush = new SolidColorBrush(Colors.Red, 0.1);
	private DetectionStyleResources _boxStyle = new(new RalteRex.Common.Configuration.DetectionBoxStyle());
	private readonly IPen _intersectionPen = new Pen
	{
		Brush = Brushes.Blue,
		Thickness = 2.5,
		LineCap = PenLineCap.Round
	};

	private static readonly Color SelectionColor = Color.FromRgb(0, 229, 255); // vivid cyan -- key contrast vs red/blue

	private readonly Avalonia.Media.IBrush _selectionBrush = new SolidColorBrush(SelectionColor);

	private readonly Avalonia.Media.IBrush _selectionFillBrush = new SolidColorBrush(SelectionColor, 0.12);

	private readonly Avalonia.Media.IBrush _chipBrush = new SolidColorBrush(Colors.Black, 0.6);

	private readonly Typeface _boldTypeface =
		new(FontFamily.Default, weight: FontWeight.Bold, stretch: FontStretch.Normal);

	private readonly IPen _selectionPen = new Pen
	{
		Brush = new SolidColorBrush(SelectionColor),
		Thickness = 2.5,
		LineCap = PenLineCap.Round,
		LineJoin = PenLineJoin.Round
	};

	private readonly IPen _selectionHaloPen = new Pen
	{
		Brush = new SolidColorBrush(Colors.Black, 0.55),
		Thickness = 6,
		LineJoin = PenLineJoin.Round
	};

	private readonly IPen _selectionCornerPen = new Pen
	{
		Brush = new SolidColorBrush(SelectionColor),
		Thickness = 4,
		LineCap = PenLineCap.Round
	};

	private SolidColorBrush _zoneBrush = new(Colors.Yellow, 0.1);
	private Pen _shapeBorderPen = new()
	{
		Brush = Brushes.Yellow,
		Thickness = 1.2,
		LineCap = PenLineCap.Round
	};

	public DetectionBoxStyle BoxStyle
	{
		get => _boxStyle.Style;
		set
		{
			// Resources are rebuilt only when the style changes, so setting it on every frame
			// costs nothing when it is unchanged.
			if (_boxStyle.Style != value)
				_boxStyle = new DetectionStyleResources(value);
		}
	}

	public void RenderZones(DrawingContext context, IReadOnlyList<CameraZone> zones, Rect bounds)
	{
		foreach (var zone in zones)
		foreach (var shape in zone.Points)
		{
			// The first point is appended again to close the outline drawn with isClosed false; a
			// shape with no points would throw here.
			var points = new List<ConfigPoint>(shape)
			{
				shape[0]
			}.Select(p => new Point(p.X * bounds.Width, p.Y * bounds.Height));

			var geometry = new PolylineGeometry(points, false);
			context.DrawGeometry(_zoneBrush, _shapeBorderPen, geometry);

			var filledGeometry = new PolylineGeometry(points, true);
			// The second pass fills the closed polygon with no pen, so the zone brush is applied
			// twice over its interior.
			context.DrawGeometry(_zoneBrush, null, filledGeometry);
		}
	}

	public bool RenderDetections(DrawingContext context, IReadOnlyList<Prediction> detections, Rect bounds,
	                             int? selectedTrackId = null)
	{
		var foundSelected = false;
		foreach (var detection in detections)
		{
			var rect = new Rect(detection.Rect.X * bounds.Width, detection.Rect.Y * bounds.Height,
				detection.Rect.Width * bounds.Width, detection.Rect.Height * bounds.Height);

			// With no selection, selectedTrackId is null and nothing is marked selected.
			var isSelected = selectedTrackId is { } selected && detection.TrackId == selected;
			if (isSelected)
			{
				foundSelected = true;
				// The highlight is drawn before the box so the box, label and badge stay on top of
				// the halo and tint.
				DrawSelectionHighlight(context, rect);
			}
			
			var style = _boxStyle.Style;
			var colors = _boxStyle.For(detection.Label, detection.TrackId);

			if (isSelected)
			{
				// Selection always wins the look, so a selected object is unmistakable whatever the chosen style.
				context.DrawRectangle(_selectionPen, rect, (float)style.CornerRadius);
			}
			else
			{
				DrawBoxShape(context, rect, style, colors);
			}

			if (detection.IsActive)
			{
				context.FillRectangle(_detectionActiveBrush, rect, (float)style.CornerRadius);
			}
			
			// Edge ticks are only drawn for shapes with a real outline; Dot and Triangle markers
			// never get them.
			if (style.ShowEdgeTicks && HasEdgeTicks(style.Shape))
			{
				DrawEdgeTicks(context, rect, colors.Accent);
			}

			// A selected detection always shows its label, even when labels are turned off in the
			// style.
			if (style.ShowLabel || isSelected)
				DrawLabel(context, detection, rect, isSelected, colors);

			DrawMotionStateBadge(context, detection, rect, isSelected, colors);
		}

		// Intersections are drawn over every box, regardless of the chosen box style.
		foreach (var detection in detections)
		{
			if (detection.Intersections is null)
				continue;

			foreach (var intersection in detection.Intersections)
			{
				var intersectionPoints = intersection.Select(p => new Point(p.x * bounds.Width, p.y * bounds.Height))
					.ToList();

				// Each intersection polygon is closed by repeating its first point; an empty
				// intersection would throw here.
				var intersectionGeometry = new PolylineGeometry(intersectionPoints.Concat([intersectionPoints[0]]),
					false);
				context.DrawGeometry(null, _intersectionPen, intersectionGeometry);
			}
		}

		return foundSelected;
	}

	/// <summary>
	///     Draws the chosen box shape for one detection.
	/// </summary>
	private static void DrawBoxShape(DrawingContext context, Rect rect, DetectionBoxStyle style, DetectionStyleResources.Entry colors)
	{
		switch (style.Shape)
		{
			case DetectionBoxShape.Classic: // the rounded outline + soft fill
				context.DrawRectangle(colors.Fill, colors.Outline, rect, style.CornerRadius, style.CornerRadius);
				break;

			case DetectionBoxShape.OpenBrackets: // four L-shaped corner brackets, gaps between them
				// The optional ShowEdgeTicks marks are drawn by the caller (so a selection keeps its full
				// solid highlight and isn't doubled up with the option's short segments).
				if (colors.Fill is not null)
					context.FillRectangle(colors.Fill, rect, (float)style.CornerRadius);

				DrawCornerBrackets(context, rect, colors.Accent);
				break;
			
			case DetectionBoxShape.Dot: // a small dot at the detection's centre
			{
				context.DrawEllipse(colors.Dot, null, rect.Center, style.DotRadius, style.DotRadius);
				break;
			}

			case DetectionBoxShape.Triangle: // a little triangle marker above the detection
				DrawTriangleMarker(context, rect, style, colors);
				break;
		}
	}
	
	private static bool HasEdgeTicks(DetectionBoxShape shape) =>
		shape is DetectionBoxShape.Classic or DetectionBoxShape.OpenBrackets;

	private static void DrawTriangleMarker(DrawingContext context, Rect rect, DetectionBoxStyle style, DetectionStyleResources.Entry colors)
	{
		// A small triangle just above the detection, apex pointing at it.
		var half = Math.Max(4, Math.Min(rect.Width / 4, style.Thickness * 5));
		var tri = half * 1.6;
		var baseY = rect.Y;
		var geometry = new StreamGeometry();
		using (var g = geometry.Open())
		{
			g.BeginFigure(new Point(rect.Center.X, baseY), true);
			g.LineTo(new Point(rect.Center.X - half, baseY - tri), true);
			g.LineTo(new Point(rect.Center.X + half, baseY - tri), true);
			g.EndFigure(true);
		}

		context.DrawGeometry(colors.Text, null, geometry);
	}

	/// <summary>Short ticks at the midpoint of each edge of the detection's bounds.</summary>
	private static void DrawEdgeTicks(DrawingContext context, Rect rect, IPen pen)
	{
		context.DrawLine(pen, new Point(rect.Center.X, rect.Y), new Point(rect.Center.X, rect.Y + 4));
		context.DrawLine(pen, new Point(rect.Center.X, rect.Bottom - 4), new Point(rect.Center.X, rect.Bottom));
		context.DrawLine(pen, new Point(rect.X, rect.Center.Y), new Point(rect.X + 4, rect.Center.Y));
		context.DrawLine(pen, new Point(rect.Right - 4, rect.Center.Y), new Point(rect.Right, rect.Center.Y));
	}

	/// <summary>Four L-shaped brackets at the corners of <paramref name="rect"/> (scaled down for small rects).</summary>
	private static void DrawCornerBrackets(DrawingContext context, Rect rect, IPen pen, double baseCorner = 10)
	{
		// The arm length is capped at half the shorter side so opposite brackets never overlap,
		// and it is never below 1 px. Example: a 12×40 box gets 6 px arms.
		var c = Math.Max(1, Math.Min(baseCorner, (Math.Min(rect.Width, rect.Height)) / 2));
		var tl = rect.TopLeft;
		context.DrawLine(pen, tl, new Point(tl.X + c, tl.Y));
		context.DrawLine(pen, tl, new Point(tl.X, tl.Y + c));
		var tr = rect.TopRight;
		context.DrawLine(pen, new Point(tr.X - c, tr.Y), tr);
		context.DrawLine(pen, tr, new Point(tr.X, tr.Y + c));
		var bl = rect.BottomLeft;
		context.DrawLine(pen, new Point(bl.X + c, bl.Y), bl);
		context.DrawLine(pen, new Point(bl.X, bl.Y - c), bl);
		var br = rect.BottomRight;
		context.DrawLine(pen, new Point(br.X - c, br.Y), br);
		context.DrawLine(pen, br, new Point(br.X, br.Y - c));
	}

	private void DrawLabel(DrawingContext context, Prediction detection, Rect rect, bool isSelected,
	                       DetectionStyleResources.Entry colors)
	{
		// Label: "#42 Person 0.92 m0.85" -- track, label, confidence, motion rate.
		var trackPrefix = detection.TrackId >= 0 ? $"#{detection.TrackId} " : "";
		// The motion rate is shown only for tracked detections, like the track prefix.
		var motionSuffix = detection.TrackId >= 0 ? $" m{detection.MotionRate:0.00}" : "";
		
		var text = new FormattedText(
			$"{trackPrefix}{detection.Label} {detection.Confidence:0.00}{motionSuffix}",
			CultureInfo.InvariantCulture,
			FlowDirection.LeftToRight,
			isSelected ? _boldTypeface : Typeface.Default,
			isSelected ? 12 : 10,
			isSelected ? _selectionBrush : colors.Text);

		// In Dot mode the label sits just above the box; every other mode puts it in the top-left corner.
		var padding = _boxStyle.Style.Shape == DetectionBoxShape.Dot 
			? new Point(rect.X + 3, Math.Max(0, rect.Y - text.Height)) 
			: rect.TopLeft.Transform(Matrix.CreateTranslation(3, 0));

		if (isSelected)
			context.FillRectangle(_chipBrush, new Rect(padding.X - 3, padding.Y - 1, text.Width + 6, text.Height + 2),
				3);

		context.DrawText(text, padding);
	}

	private void DrawMotionStateBadge(DrawingContext context, Prediction detection, Rect rect, bool isSelected,
	                                  DetectionStyleResources.Entry colors)
	{
		var badge = detection.MotionState.ToLetter();
		if (badge.Length == 0)
			return;

		// Tiny pill in the top-right corner of the box with the motion state letter.
		var text = new FormattedText(
			badge,
			CultureInfo.InvariantCulture,
			FlowDirection.LeftToRight,
			_boldTypeface,
			isSelected ? 12 : 10,
			isSelected ? _selectionBrush : colors.Text);

		var padding = new Point(rect.Right - text.Width - 3, rect.Y);
		// Skip when the box is too narrow to host the badge without crowding.
		if (padding.X <= rect.X + 3)
			return;

		context.FillRectangle(_chipBrush, new Rect(padding.X - 3, padding.Y - 1, text.Width + 6, text.Height + 2), 3);
		context.DrawText(text, padding);
	}
	
	/// <summary>
	///     Draws a dark halo, a light fill and selection-coloured corner brackets around a selected
	///     detection's bounds so it's instantly picked out amid every other detection.
	/// </summary>
	private void DrawSelectionHighlight(DrawingContext context, Rect rect)
	{
		context.DrawRectangle(_selectionHaloPen, rect, 4);
		context.FillRectangle(_selectionFillBrush, rect, 4);

		// Selection corners are a third of the shorter side, between 2 and 16 px. Example: a 30×90
		// box gets 10 px corners.
		var corner = Math.Max(2, Math.Min(16, Math.Min(rect.Width, rect.Height) / 3));
		var tl = rect.TopLeft;
		context.DrawLine(_selectionCornerPen, tl, new Point(tl.X + corner, tl.Y));
		context.DrawLine(_selectionCornerPen, tl, new Point(tl.X, tl.Y + corner));
		var tr = rect.TopRight;
		context.DrawLine(_selectionCornerPen, new Point(tr.X - corner, tr.Y), tr);
		context.DrawLine(_selectionCornerPen, tr, new Point(tr.X, tr.Y + corner));
		var bl = rect.BottomLeft;
		context.DrawLine(_selectionCornerPen, new Point(bl.X + corner, bl.Y), bl);
		context.DrawLine(_selectionCornerPen, new Point(bl.X, bl.Y - corner), bl);
		var br = rect.BottomRight;
		context.DrawLine(_selectionCornerPen, new Point(br.X - corner, br.Y), br);
		context.DrawLine(_selectionCornerPen, br, new Point(br.X, br.Y - corner));
	}

	/// <summary>Badge drawn when the selected track isn't in any layer's current detections (occluded / left the area).</summary>
	public void RenderLostSelection(DrawingContext context, int trackId, Rect bounds)
	{
		var text = new FormattedText(
			$"#{trackId} selected - not in view",
			CultureInfo.InvariantCulture,
			FlowDirection.LeftToRight,
			_boldTypeface,
			11,
			_selectionBrush);

		// The note is pinned 8 px from the bottom-left of the overlay, independent of any
		// detection position.
		var pos = new Point(8, bounds.Height - text.Height - 8);
		context.FillRectangle(_chipBrush, new Rect(pos.X - 4, pos.Y - 2, text.Width + 8, text.Height + 4), 3);
		context.DrawText(text, pos);
	}

	/// <summary>
	///     Paints each configured detection area the camera searches for objects in as white crop marks
	///     at its corners plus a thin light outline.
	/// </summary>
	public void RenderDetectionAreas(DrawingContext context, IReadOnlyList<CameraRect>? areas, Rect bounds)
	{
		if (areas is not { Count: > 0 })
			return;

		foreach (var area in areas)
		{
			var a = new Rect(area.X * bounds.Width, area.Y * bounds.Height,
				area.Width * bounds.Width, area.Height * bounds.Height);

			DrawDetectionArea(context, a);
		}
	}
	
	// Crop-mark pens: a dark halo under a white mark, plus a thin light outline around the area.
	private static readonly Pen AreaHaloPen = new()
	{
		Brush = new SolidColorBrush(Colors.Black, 0.55),
		Thickness = 6,
		LineCap = PenLineCap.Round
	};

	private static readonly Pen AreaPen = new()
	{
		Brush = Brushes.White,
		Thickness = AreaMarkThickness,
		LineCap = PenLineCap.Round
	};

	private static readonly Pen AreaOutlinePen = new()
	{
		Brush = new SolidColorBrush(Colors.White, 0.75),
		Thickness = 0.5,
	};

	
	/// <summary>
	///     Draws crop marks at the area's four corners (dark halo, then white mark) and a thin outline around it.
	/// </summary>
	public static void DrawDetectionArea(DrawingContext context, Rect rect)
	{
		// The halo is drawn first so the white mark lies on top of it and stays visible on bright
		// video.
		DrawCropMarks(context, rect, AreaHaloPen);
		DrawCropMarks(context, rect, AreaPen);
		
		context.DrawRectangle(null, AreaOutlinePen, rect);
	}

	/// <summary>Two short arms at each corner, set a small gap in from the corner and scaled to the rect's size.</summary>
	private static void DrawCropMarks(DrawingContext context, Rect rect, IPen pen)
	{
		var size = Math.Min(rect.Width, rect.Height);
		// Areas 2 px or smaller on either side get no crop marks, only the outline.
		if (size <= 2)
			return;

		// Example: a 100 px side gives gap min(5, 12.5) = 5 and arm clamp(16, 6, 30) = 16; the arm
		// is then limited to size/2 − gap so marks from adjacent corners never meet.
		var gap = Math.Min(5, size / 8);
		var arm = Math.Clamp(size * 0.16, 6, 30);
		arm = Math.Min(arm, size / 2 - gap);
		if (arm <= 0.5)
			return;

		Corner(rect.TopLeft, 1, 1);
		Corner(rect.TopRight, -1, 1);
		Corner(rect.BottomLeft, 1, -1);
		Corner(rect.BottomRight, -1, -1);

		void Corner(Point corner, double dirX, double dirY)
		{
			context.DrawLine(pen, new Point(corner.X + gap * dirX, corner.Y), new Point(corner.X + (gap + arm) * dirX, corner.Y));
			context.DrawLine(pen, new Point(corner.X, corner.Y + gap * dirY), new Point(corner.X, corner.Y + (gap + arm) * dirY));
		}
	}

	// Motion grid cells that report motion are filled red, more opaque the more motion they report.
	public void RenderMotionGrids(DrawingContext context, IReadOnlyList<MotionGridData> grids, Rect bounds)
	{
		foreach (var grid in grids)
			RenderMotionGrid(context, grid, bounds);
	}

	private static void RenderMotionGrid(DrawingContext context, MotionGridData grid, Rect bounds)
	{
		// Cell sizes divide by the grid dimensions; a grid with zero rows or columns gives
		// infinite sizes, but the loops then draw nothing.
		var cellWidth = bounds.Width / grid.Columns;
		var cellHeight = bounds.Height / grid.Rows;

		for (var y = 0; y < grid.Rows; y++)
		for (var x = 0; x < grid.Columns; x++)
		{
			var intensity = grid[x, y];
			if (intensity < 0.01f)
				continue;

			var cell = new Rect(x * cellWidth, y * cellHeight, cellWidth, cellHeight);
			// Opacity tracks how much motion the cell reports.
			var cellFill = new SolidColorBrush(Color.FromArgb((byte)(60 + Math.Min(intensity, 1f) * 195), 255, 30, 0));
			context.FillRectangle(cellFill, cell);
		}
	}
}
