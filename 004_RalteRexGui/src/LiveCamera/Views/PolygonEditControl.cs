/*
 * Turns mouse and keyboard input over the video into polygon edits, and paints both the saved
 * zones and the shapes being edited. Committed polygons live in the view model's Points in
 * normalized 0–1 coordinates. The polygon being drawn lives in CurrentPoints in pixels until
 * CommitCurrentPolygon divides it by the control size. Adding, inserting or removing vertices or
 * polygons in Points calls NotifyShapesChanged, and geometry changes then call
 * InvalidateDrawingPoints, which rebuilds the pixel cache and re-places the name box, followed by
 * InvalidateVisual. Saved-zone labels are painted and hit-tested from the same BuildLabelLayout
 * result, so clicks land where the icons are drawn.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Configuration;
using RalteRex.Gui.LiveCamera.ViewModels;
using NLog;

namespace RalteRex.Gui.LiveCamera.Views;

/// <summary>
/// Overlay drawn on top of the camera preview. Lets the user draw a polygonal zone
/// by clicking points on the video. Polygon coordinates are stored normalized (0-1)
/// so the zone scales with video resolution.
/// </summary>
public partial class PolygonEditControl : UserControl
{
    /// <summary>
    /// Pixel radius around the first in-progress vertex within which a click closes the polygon and
    /// the halo turns red. It is compared in screen pixels, so it stays the same size at any video
    /// size.
    /// </summary>
    private const double CloseSnapDistance = 12;

    private readonly Pen _yellowPen = new(Brushes.Yellow, 2);
    /// <summary>
    /// Thicker outline used for a saved zone while HoveredZone has the same Id.
    /// </summary>
    private readonly Pen _yellowPenBold = new(Brushes.Yellow, 3);
    private readonly Pen _closeRingPen = new(Brushes.Yellow, 2);
    /// <summary>
    /// Fill for the close halo, used only while the pointer is within CloseSnapDistance of the
    /// first vertex.
    /// </summary>
    private readonly IBrush _closeHotBrush = new SolidColorBrush(Colors.Red, 0.6);

    // Labels drawn above saved zones and beside the name box in edit mode.
    private const double LabelFontSize = 13;
    private readonly Typeface _labelTypeface = new(FontFamily.Default, weight: FontWeight.SemiBold);
    private readonly Typeface _iconTypeface = new(FaSolid);
    private readonly IBrush _labelBackground = new SolidColorBrush(Color.FromArgb(185, 0, 0, 0));
    /// <summary>
    /// More opaque pill background, used when the zone under the label is hovered.
    /// </summary>
    private readonly IBrush _labelBackgroundHot = new SolidColorBrush(Color.FromArgb(215, 0, 0, 0));
    private readonly IBrush _labelText = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC));
    /// <summary>
    /// Highlight behind the edit icon while it is hovered. The remove icon uses the reddish brush
    /// below instead.
    /// </summary>
    private readonly IBrush _iconHotBackground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
    private readonly IBrush _iconRemoveHotBackground = new SolidColorBrush(Color.FromArgb(90, 250, 50, 50));

    // Font Awesome 6 Free Solid glyphs (see Assets/Fonts/)
    private const string EditGlyph = "\uF044"; // square-pen
    private const string RemoveGlyph = "\uF00D"; // xmark

    /// <summary>
    /// Which label button is under the pointer, paired with _hoverLabelZoneId. DrawSavedZones
    /// highlights a button only when both the kind and the zone Id match the zone being drawn.
    /// </summary>
    private PolygonEditControl.LabelHit _hoverLabelKind = LabelHit.None;
    private Guid? _hoverLabelZoneId;
    private enum LabelHit { None, Edit, Remove }

    private readonly Brush _brush;

    /// <summary>
    /// Pointer position in pixels for the rubber-band preview and cursor dot. Null hides both. It
    /// is cleared while dragging, over the toolbar or labels, and in list mode.
    /// </summary>
    private Point? _mousePoint;
    /// <summary>
    /// Pixel-space copies of the committed polygons in viewModel.Points. Each copy repeats its
    /// first point so that an open polyline also traces the closing edge. Rebuilt by
    /// InvalidateDrawingPoints, and also read as the name-box anchor.
    /// </summary>
    private readonly List<List<Point>> _drawingPoints = new();

    /// <summary>
    /// Set only in OnDataContextChanged. While it is null, pointer and key input are ignored or
    /// passed to the base class, and nothing is painted.
    /// </summary>
    private PolygonEditViewModel? _viewModel;

    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    // Drag state
    private enum EditDrag { None, MoveVertex, MovePolygon }
    /// <summary>
    /// Active drag kind. Together with _dragPoly and _dragVertex (-1 when unused), it decides what
    /// OnPointerMoved edits, and it stays set until the pointer is released.
    /// </summary>
    private EditDrag _drag = EditDrag.None;
    private int _dragPoly = -1;
    private int _dragVertex = -1;
    /// <summary>
    /// Pointer position at the previous polygon-drag step. MovePolygonBy moves the polygon by the
    /// difference from this point, so motion is applied in increments.
    /// </summary>
    private Point _dragLastPos;

    // Hover state
    private int _hoverPoly = -1;
    /// <summary>
    /// _hoverPoly and _hoverVertex index the hovered vertex (-1 for none). The delete badge is
    /// positioned from this pair and exists only while the pair is valid.
    /// </summary>
    private int _hoverVertex = -1;
    /// <summary>
    /// Edge hover is tracked apart from vertex hover, so that one edge's insert handle can be drawn
    /// highlighted.
    /// </summary>
    private int _hoverEdgePoly = -1;
    private int _hoverEdge = -1;
    private bool _hoverDeleteBadge;

    // Overlay sizes
    private const double VertexDrawRadius = 5;
    /// <summary>
    /// Hit radii are about twice the drawn radii so the small handles are easy to grab. For
    /// example, a vertex drawn at 5 px reacts within 10 px.
    /// </summary>
    private const double VertexHitRadius = 10;
    private const double MidDrawRadius = 4;
    private const double MidHitRadius = 9;
    private const double DeleteBadgeRadius = 7;
    /// <summary>
    /// The badge sits up and to the right of its vertex, about 18.4 px away on the diagonal. With
    /// both hit radii at 10 px the two areas barely overlap, and OnPointerPressed tests the badge
    /// first.
    /// </summary>
    private static readonly Vector DeleteBadgeOffset = new(13, -13);
    private const double DeleteBadgeHitRadius = 10;

    // Overlay brushes
    private readonly IBrush _vertexFill = new SolidColorBrush(Color.FromRgb(0x4C, 0xC3, 0xBA));
    private readonly IBrush _vertexHotFill = new SolidColorBrush(Colors.White);
    private readonly Pen _vertexRing = new(new SolidColorBrush(Color.FromRgb(0x9E, 0x94, 0x7E)), 1.5);
    private readonly IBrush _midFill = new SolidColorBrush(Colors.White, 0.75);
    private readonly IBrush _midHotFill = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
    private readonly Pen _midPlusPen = new(new SolidColorBrush(Color.FromRgb(0x9E, 0x94, 0x7E)), 1.5);
    private readonly IBrush _deleteBadgeFill = new SolidColorBrush(Colors.Black, 0.72);
    private readonly Pen _deleteBadgeXPen = new(Brushes.White, 1.5);

    // Cursors
    private static readonly Cursor MoveCursor = new(StandardCursorType.SizeAll);
    private static readonly Cursor VertexCursor = new(StandardCursorType.Hand);
    private static readonly Cursor AddCursor = new(StandardCursorType.Cross);

    /// <summary>
    /// Set when a right-click deleted a vertex, so that the context request following that click is
    /// swallowed instead of opening a menu.
    /// </summary>
    private bool _suppressContextMenu;

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // The flag is consumed on first use, so a later right-click on empty space opens the menu
        // normally.
        if (_suppressContextMenu)
        {
            _suppressContextMenu = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Offset of the floating toolbar. The drag handlers below change only its X and Y.
    /// </summary>
    private readonly TranslateTransform _toolbarTransform;
    private bool _toolbarDragging;
    private Point _toolbarDragStartPointer;
    private double _toolbarStartX;
    private double _toolbarStartY;

    private void ToolbarDragHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts a toolbar drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // Records both the pointer and the transform at the start, so each move sets the total
        // offset from the start instead of adding up per-event deltas.
        _toolbarDragging = true;
        _toolbarDragStartPointer = e.GetPosition(this);
        _toolbarStartX = _toolbarTransform.X;
        _toolbarStartY = _toolbarTransform.Y;
        // Capturing to the handle keeps move and release events arriving even when the pointer
        // leaves the handle mid-drag.
        e.Pointer.Capture(toolbarDragHandle);
        e.Handled = true;
    }

    private void ToolbarDragHandle_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_toolbarDragging)
            return;

        var pos = e.GetPosition(this);
        double nx = _toolbarStartX + (pos.X - _toolbarDragStartPointer.X);
        double ny = _toolbarStartY + (pos.Y - _toolbarDragStartPointer.Y);
        double elW = editZoneControl.Bounds.Width;
        double elH = editZoneControl.Bounds.Height;
        // Keeps the toolbar inside the control with up to 10 px of overhang at the top and left.
        // For example, width 800 and a toolbar 200 wide allow X in [-10, 590]. Math.Max stops the
        // upper limit falling below -10, which would make Math.Clamp throw when the control is
        // narrower than the toolbar.
        _toolbarTransform.X = Math.Clamp(nx, -10, Math.Max(-10, Bounds.Width - elW - 10));
        _toolbarTransform.Y = Math.Clamp(ny, -10, Math.Max(-10, Bounds.Height - elH - 10));
        e.Handled = true;
    }

    private void ToolbarDragHandle_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_toolbarDragging)
        {
            _toolbarDragging = false;
            // Releasing capture returns pointer events to normal routing.
            e.Pointer.Capture(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The box is centered using its own width, so any change in its size must re-run the
    /// placement.
    /// </summary>
    private void OnLabelSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateCurrentLabelPosition();

    /// <summary>
    /// Keeps the floating name box near-top-centered above the zone being worked on
    /// (the in-progress polygon while drawing, or the zone being edited).
    /// </summary>
    private void UpdateCurrentLabelPosition()
    {
        if (_viewModel is not { } vm)
            return;

        // In list mode the box is hidden. Otherwise the anchor is the top center of all committed
        // shapes plus the in-progress points, and the anchor is null (which also hides the box)
        // when there are no points at all.
        var anchor = vm.IsEditingList ? null : CurrentLabelAnchor(vm);
        if (anchor is not { } point)
        {
            vm.ShowCurrentLabel = false;
            return;
        }

        // Read before ShowCurrentLabel is set below, so the focus step runs only on a
        // hidden-to-visible transition while a zone is being edited.
        bool wasVisible = vm.ShowCurrentLabel;
        double w = currentZoneLabel.Bounds.Width;
        double h = currentZoneLabel.Bounds.Height;
        // Centers the box on the anchor and keeps it 4 px inside the control. For example, anchor
        // X 30 and width 100 give 30 - 50 = -20, which is clamped to 4. Math.Max keeps the range
        // ordered when the control is narrower than the box.
        double left = Math.Clamp(point.X - w / 2, 4, Math.Max(4, Bounds.Width - w - 4));
        // Places the box 2 px above the anchor, but never closer than 4 px to the top, so near the
        // top edge it can overlap the shape.
        double top = Math.Max(4, point.Y - h - 2);
        vm.CurrentLabelLeft = left;
        vm.CurrentLabelTop = top;
        vm.ShowCurrentLabel = true;

        // First time the box appears (the user just clicked Add/Edit), give it keyboard
        // focus and select the placeholder so typing immediately fills the name.
        if (!wasVisible && vm.EditingZoneId is not null)
            Dispatcher.UIThread.Post(() =>
            {
                // Runs through the dispatcher rather than inline, so focusing happens after the
                // visibility change just made has been processed.
                zoneNameBox.Focus();
                zoneNameBox.SelectAll();
            }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Euclidean distance. Every caller passes two points in pixel space.
    /// </summary>
    private double Distance(Point p1, Point p2) => Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));

    /// <summary>
    /// Every path ends in base.OnKeyDown. Handled is set only when an edit actually happened, so
    /// keys with nothing to act on keep routing normally.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_viewModel is not { } viewModel)
        {
            base.OnKeyDown(e);
            return;
        }

        // Let the zone name box handle Backspace/Enter/etc. itself while editing —
        // otherwise deleting its text would also delete a drawn polygon point.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
        {
            base.OnKeyDown(e);
            return;
        }

        switch (e.Key)
        {
            case Key.Back:
            case Key.Delete:
            {
                // Backspace and Delete undo in layers. The last in-progress point goes first; only
                // when none remain is the whole most recently committed polygon removed.
                if (viewModel.CurrentPoints.Count > 0)
                {
                    viewModel.CurrentPoints.RemoveAt(viewModel.CurrentPoints.Count - 1);
                    InvalidateVisual();
                    e.Handled = true;
                }
                else if (viewModel.Points.Count > 0)
                {
                    // Removing a committed polygon changes the shapes, so the view model is
                    // notified and the pixel cache rebuilt. The in-progress branch above only
                    // repaints, because CurrentPoints is not cached.
                    viewModel.Points.RemoveAt(viewModel.Points.Count - 1);
                    viewModel.NotifyShapesChanged();
                    InvalidateDrawingPoints();
                    InvalidateVisual();
                    e.Handled = true;
                }
                break;
            }
            case Key.Escape:
            {
                // Escape discards the in-progress points and leaves committed polygons untouched.
                if (viewModel.CurrentPoints.Count > 0)
                {
                    viewModel.CurrentPoints.Clear();
                    InvalidateVisual();
                    e.Handled = true;
                }
                break;
            }
            case Key.Enter:
            {
                // Enter needs at least three points, the minimum for a polygon.
                if (viewModel.CurrentPoints.Count > 2)
                {
                    CommitCurrentPolygon(viewModel);
                    e.Handled = true;
                }
                break;
            }
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Normalizes the in-progress pixel points by the current control size and appends them as a
    /// new polygon. For example, (400, 300) on an 800×600 control becomes (0.5, 0.5). With two or
    /// fewer points nothing is added but the points are still cleared, so a double-click that
    /// leaves only two points discards them.
    /// </summary>
    private void CommitCurrentPolygon(PolygonEditViewModel viewModel)
    {
        if (viewModel.CurrentPoints.Count > 2)
        {
            viewModel.Points.Add(viewModel.CurrentPoints
                .Select(p => new Point(p.X / Bounds.Width, p.Y / Bounds.Height))
                .ToList());
        }

        viewModel.CurrentPoints.Clear();
        viewModel.NotifyShapesChanged();
        // Rebuilds the pixel cache and, through it, moves or hides the name box, which was
        // anchored partly on the points just cleared.
        InvalidateDrawingPoints();
        InvalidateVisual();
    }

    // Discrete-click drawing: each left click adds a vertex; double-click or clicking
    // near the first vertex closes. Edit mode also lets you drag vertices, drag a whole
    // polygon, click an edge midpoint handle to insert a vertex, hover to delete one.
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (_viewModel is not { } viewModel)
            return;

        // Presses on the toolbar or the name box belong to those controls. Handling them here
        // would also add a vertex underneath.
        if (editZoneControl.IsPointerOver || currentZoneLabel.IsPointerOver)
            return;

        // Touch and pen input are ignored; only a mouse edits shapes.
        if (e.Pointer.Type != PointerType.Mouse)
            return;

        // The keyboard shortcuts (Enter/Escape/Backspace/Delete) are handled here at the
        // container level — so the container must be focused for them to work.
        Focus();

        var point = e.GetCurrentPoint(this);
        var props = point.Properties;
        var pos = point.Position;

        // A delete confirmation is open — keep the current drawing/editing state intact
        // while the page is dimmed.
        if (viewModel.ZonePendingRemoval is not null)
            return;

        // Label buttons are checked before the list-mode exit, so Edit and Remove on a saved
        // zone's label work in both modes.
        if (props.IsLeftButtonPressed && TryHandleLabelClick(viewModel, pos, e))
            return;

        // Edit mode: the pointer is on a non-editing zone block (the "choose a zone to
        // edit" state) — clicking there has no meaning, so it must not fall through and
        // start drawing a new zone from that position.
        if (viewModel.IsEditingList)
        {
            _mousePoint = null;
            return;
        }

        if (props.IsRightButtonPressed)
        {
            // Right-click deletes the vertex under the cursor (if any).
            _suppressContextMenu = TryDeleteVertexAt(viewModel, pos);
            if (_suppressContextMenu)
                e.Handled = true;

            _mousePoint = null;
            return;
        }

        // Other buttons, such as the middle button, do nothing except clear the preview.
        if (!props.IsLeftButtonPressed)
        {
            _mousePoint = null;
            return;
        }

        // Click the visible overlay controls first.
        if (TryHitDeleteBadge(viewModel, pos))
        {
            // TryHitDeleteBadge succeeds only when _hoverPoly and _hoverVertex index a vertex of a
            // polygon with more than three points, so these indices are valid here.
            var poly = viewModel.Points[_hoverPoly];
            if (poly.Count > 3)
            {
                poly.RemoveAt(_hoverVertex);
                viewModel.NotifyShapesChanged();
                // Hover is cleared because the stored indices would now point at a shifted or
                // missing vertex.
                ResetHover();
                InvalidateDrawingPoints();
                InvalidateVisual();
            }
            e.Handled = true;
            return;
        }

        // Start dragging an existing vertex?
        if (TryHitVertex(viewModel, pos, out var hitPoly, out var hitVertex))
        {
            // Vertex hits are checked before midpoint and body hits. A vertex near an edge
            // midpoint, or inside another polygon, is therefore grabbed rather than causing an
            // insert or a whole-polygon move.
            BeginVertexDrag(e, hitPoly, hitVertex);
            e.Handled = true;
            return;
        }

        // Click an edge-midpoint handle → insert a new vertex and drag it.
        if (TryHitEdgeMidpoint(viewModel, pos, out hitPoly, out var hitEdge, out var midpointNorm))
        {
            // Edge e joins vertex e to vertex e+1 (wrapping), so inserting at e+1 places the new
            // vertex between them. For the closing edge of a 4-point polygon, e is 3 and the
            // vertex goes to index 4, between the last and first points. The new vertex is dragged
            // at once, so a single press-and-drag both adds and positions it.
            viewModel.Points[hitPoly].Insert(hitEdge + 1, midpointNorm);
            viewModel.NotifyShapesChanged();
            BeginVertexDrag(e, hitPoly, hitEdge + 1);
            e.Handled = true;
            return;
        }

        // Drag a whole polygon by its interior.
        if (viewModel.CurrentPoints.Count == 0 && TryHitPolygonBody(viewModel, pos, out hitPoly))
        {
            // Body drags start only when no in-progress points exist. Once drawing has begun,
            // clicks inside an existing zone place vertices instead.
            BeginPolygonDrag(e, hitPoly, pos);
            e.Handled = true;
            return;
        }

        // Closing distance is measured only once three points exist; otherwise MaxValue rules out
        // snapping.
        var distToFirst = viewModel.CurrentPoints.Count > 2 ? Distance(pos, viewModel.CurrentPoints[0]) : double.MaxValue;
        // A double-click closes at any point count, and its second click is not added as a vertex.
        // With fewer than three points, CommitCurrentPolygon simply discards them.
        if ((viewModel.CurrentPoints.Count > 2 && distToFirst < CloseSnapDistance) || e.ClickCount == 2)
        {
            CommitCurrentPolygon(viewModel);
            return;
        }

        // New vertices are stored in pixels, not normalized; they are converted only on commit.
        viewModel.CurrentPoints.Add(new Point(pos.X, pos.Y));
        // Rebuilding the cache re-places the name box so its anchor includes the new point.
        InvalidateDrawingPoints();
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Ending a drag releases capture and repaints, so the midpoint handles hidden during the
        // drag reappear. The cursor is left for the next move to update.
        if (_drag != EditDrag.None)
        {
            _drag = EditDrag.None;
            _dragPoly = -1;
            _dragVertex = -1;
            e.Pointer.Capture(null);
            InvalidateDrawingPoints();
            InvalidateVisual();
        }
        base.OnPointerReleased(e);
    }

    private void BeginVertexDrag(PointerPressedEventArgs e, int poly, int vertex)
    {
        _drag = EditDrag.MoveVertex;
        _dragPoly = poly;
        _dragVertex = vertex;
        // Clearing _mousePoint hides the rubber-band preview for the rest of the drag.
        _mousePoint = null;
        // Capture keeps move events arriving after the pointer leaves the control, where
        // ClampToBounds pins the vertex to the edge.
        e.Pointer.Capture(this);
        Cursor = VertexCursor;
        InvalidateDrawingPoints();
        InvalidateVisual();
    }

    private void BeginPolygonDrag(PointerPressedEventArgs e, int poly, Point start)
    {
        _drag = EditDrag.MovePolygon;
        _dragPoly = poly;
        // The press position is the baseline for the first incremental move.
        _dragLastPos = start;
        _mousePoint = null;
        e.Pointer.Capture(this);
        Cursor = MoveCursor;
        InvalidateDrawingPoints();
        InvalidateVisual();
    }

    // ---- Coordinate helpers ----

    private Point Scale(Point norm) => new(norm.X * Bounds.Width, norm.Y * Bounds.Height);

    /// <summary>
    /// Inverse of Scale. For example, (400, 150) on 800×600 gives (0.5, 0.25). A zero width or
    /// height yields 0 instead of a division by zero.
    /// </summary>
    private Point Unscale(Point px) => new(
        Bounds.Width > 0 ? px.X / Bounds.Width : 0,
        Bounds.Height > 0 ? px.Y / Bounds.Height : 0);

    /// <summary>
    /// Pins a pixel point inside the control, so a dragged vertex stays within 0..1 after Unscale.
    /// </summary>
    private Point ClampToBounds(Point p) => new(
        Math.Clamp(p.X, 0, Bounds.Width),
        Math.Clamp(p.Y, 0, Bounds.Height));

    // ---- Hit testing ----

    private bool TryHitVertex(PolygonEditViewModel vm, Point pos, out int poly, out int vertex)
    {
        poly = -1;
        vertex = -1;
        // best starts at the hit radius, so only vertices within 10 px count, and each closer one
        // replaces the previous match. Because the test is <=, a later vertex at equal distance
        // wins. For example, with vertices 6 px and 4 px away, the 4 px one is chosen.
        double best = VertexHitRadius;
        for (int p = 0; p < vm.Points.Count; p++)
        {
            var pts = vm.Points[p];
            for (int v = 0; v < pts.Count; v++)
            {
                var d = Distance(pos, Scale(pts[v]));
                if (d <= best)
                {
                    best = d;
                    poly = p;
                    vertex = v;
                }
            }
        }
        return poly >= 0;
    }

    private bool TryHitEdgeMidpoint(PolygonEditViewModel vm, Point pos, out int poly, out int edge, out Point midpointNorm)
    {
        poly = -1;
        edge = -1;
        midpointNorm = default;
        double best = MidHitRadius;
        for (int p = 0; p < vm.Points.Count; p++)
        {
            var pts = vm.Points[p];
            // Polygons with fewer than two points have no edges.
            if (pts.Count < 2) continue;
            for (int e = 0; e < pts.Count; e++)
            {
                var a = pts[e];
                // The modulo wraps the last edge back to vertex 0, so the closing edge also gets a
                // handle.
                var b = pts[(e + 1) % pts.Count];
                // Averaging normalized coordinates gives the same spot as averaging pixels,
                // because scaling is linear. The normalized midpoint is the value that gets
                // inserted.
                var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                var d = Distance(pos, Scale(mid));
                if (d <= best)
                {
                    best = d;
                    poly = p;
                    edge = e;
                    midpointNorm = mid;
                }
            }
        }
        return poly >= 0;
    }

    private bool TryHitPolygonBody(PolygonEditViewModel vm, Point pos, out int poly)
    {
        for (int p = vm.Points.Count - 1; p >= 0; p--) // topmost polygon wins
        {
            var pts = vm.Points[p];
            // Vertices are scaled to pixels on each call so the test runs in the pointer's space.
            // Polygons with fewer than three points cannot contain anything.
            if (pts.Count >= 3 && PointInPolygon(pos, pts.Select(Scale).ToList()))
            {
                poly = p;
                return true;
            }
        }
        poly = -1;
        return false;
    }

    // ---- Editing actions ----

    private void MovePolygonBy(List<Point> pts, Point newPos)
    {
        // Pixel movement since the previous drag step.
        double deltaX = newPos.X - _dragLastPos.X;
        double deltaY = newPos.Y - _dragLastPos.Y;

        // Clamp so no point of the polygon leaves the control bounds.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // Finds the polygon's pixel bounding box.
        foreach (var p in pts)
        {
            var sp = Scale(p);
            minX = Math.Min(minX, sp.X); maxX = Math.Max(maxX, sp.X);
            minY = Math.Min(minY, sp.Y); maxY = Math.Max(maxY, sp.Y);
        }
        // Limits the move so the box stays inside the control. For example, a box spanning X
        // 50..700 in an 800-wide control allows -50..100, so a 150 px drag moves only 100.
        deltaX = ClampDelta(deltaX, -minX, Bounds.Width - maxX);
        deltaY = ClampDelta(deltaY, -minY, Bounds.Height - maxY);
        if (deltaX == 0 && deltaY == 0)
            return;

        // Converts the clamped pixel delta back to normalized units and shifts every point by the
        // same amount, which preserves the shape.
        double dx = Bounds.Width > 0 ? deltaX / Bounds.Width : 0;
        double dy = Bounds.Height > 0 ? deltaY / Bounds.Height : 0;
        for (int i = 0; i < pts.Count; i++)
            pts[i] = new Point(pts[i].X + dx, pts[i].Y + dy);
    }

    /// <summary>
    /// low &gt; high happens only when the polygon's extent exceeds the control, which requires
    /// points outside 0..1. Returning 0 freezes that axis and avoids giving Math.Clamp an inverted
    /// range, which would throw.
    /// </summary>
    private static double ClampDelta(double delta, double low, double high)
        => low > high ? 0 : Math.Clamp(delta, low, high);

    /// <summary>
    /// Right-click deletion removes the nearest vertex within the hit radius. A polygon with only
    /// three points is removed whole, whereas the delete badge appears only on polygons with more
    /// than three. The return value drives context-menu suppression.
    /// </summary>
    private bool TryDeleteVertexAt(PolygonEditViewModel vm, Point pos)
    {
        if (!TryHitVertex(vm, pos, out var poly, out var vertex))
            return false;

        var pts = vm.Points[poly];
        if (pts.Count > 3)
            pts.RemoveAt(vertex);
        else
            vm.Points.RemoveAt(poly); // A polygon can't have fewer than 3 points — delete it.

        vm.NotifyShapesChanged();
        ResetHover();
        InvalidateDrawingPoints();
        InvalidateVisual();
        return true;
    }

    // ---- Hover + cursor ----

    private void ResetHover()
    {
        // Clears vertex, edge and badge hover. Label hover is cleared separately by
        // ResetLabelHover.
        _hoverPoly = -1;
        _hoverVertex = -1;
        _hoverEdgePoly = -1;
        _hoverEdge = -1;
        _hoverDeleteBadge = false;
    }

    private void UpdateEditHover(PolygonEditViewModel vm, Point pos)
    {
        if (TryHitVertex(vm, pos, out var poly, out var vertex))
        {
            _hoverPoly = poly;
            _hoverVertex = vertex;
            _hoverEdgePoly = -1;
            _hoverEdge = -1;
            _hoverDeleteBadge = false;
            Cursor = VertexCursor;
            return;
        }

        // The badge is tested only after a vertex miss, and it relies on hover indices left from
        // an earlier move. Those indices are not cleared here, so the badge stays active while the
        // pointer travels from the vertex onto it.
        if (TryHitDeleteBadge(vm, pos))
        {
            _hoverEdgePoly = -1;
            _hoverEdge = -1;
            _hoverDeleteBadge = true;
            Cursor = VertexCursor;
            return;
        }

        _hoverDeleteBadge = false;

        // Edge hover clears the vertex hover, which also hides the delete badge.
        if (TryHitEdgeMidpoint(vm, pos, out poly, out var edge, out _))
        {
            _hoverEdgePoly = poly;
            _hoverEdge = edge;
            _hoverPoly = -1;
            _hoverVertex = -1;
            Cursor = AddCursor;
            return;
        }

        // Matches the body-drag rule in OnPointerPressed: the move cursor shows only when no
        // polygon is in progress.
        if (vm.CurrentPoints.Count == 0 && TryHitPolygonBody(vm, pos, out _))
        {
            ResetHover();
            Cursor = MoveCursor;
            return;
        }

        ResetHover();
        Cursor = Cursor.Default;
    }

    protected override void OnKeyUp(KeyEventArgs e) => base.OnKeyUp(e);

    /// <summary>
    /// Rebuilds _drawingPoints from the normalized polygons at the current size, then re-places the
    /// name box, whose anchor reads this cache. Call it after any change to Points or to the
    /// control size.
    /// </summary>
    private void InvalidateDrawingPoints()
    {
        if (_viewModel is not { } viewModel)
        {
            return;
        }

        _drawingPoints.Clear();
        foreach (var normalizedPoints in viewModel.Points)
        {
            var points = new List<Point>();
            foreach (var norm in normalizedPoints)
            {
                points.Add(new Point(norm.X * Bounds.Width, norm.Y * Bounds.Height));
            }

            // Repeating the first point lets an open polyline still trace the closing edge.
            points.Add(new Point(normalizedPoints[0].X * Bounds.Width, normalizedPoints[0].Y * Bounds.Height));
            _drawingPoints.Add(points);
        }

        UpdateCurrentLabelPosition();
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        // The normalized polygons follow the new size because the cache is rebuilt. CurrentPoints
        // are pixels and are not rescaled here.
        InvalidateDrawingPoints();
        base.OnSizeChanged(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_viewModel is not { } viewModel)
        {
            // Without a view model, only the preview is cleared.
            _mousePoint = null;
            InvalidateVisual();
            return;
        }

        var pos = e.GetPosition(this);

        // Delete confirmation is open — show nothing (no rubber band, hover, or hover cursor).
        if (viewModel.ZonePendingRemoval is not null)
        {
            _mousePoint = null;
            ResetHover();
            ResetLabelHover();
            Cursor = Cursor.Default;
            InvalidateVisual();
            return;
        }

        // Dragging a vertex around.
        if (_drag == EditDrag.MoveVertex && _dragPoly >= 0 && _dragPoly < viewModel.Points.Count
            && _dragVertex >= 0 && _dragVertex < viewModel.Points[_dragPoly].Count)
        {
            // The pointer is clamped in pixels before normalizing, so the vertex stops at the
            // control edge even though capture delivers positions outside it. The index checks
            // above keep a stale drag index from throwing.
            viewModel.Points[_dragPoly][_dragVertex] = Unscale(ClampToBounds(pos));
            InvalidateDrawingPoints();
            InvalidateVisual();
            return;
        }

        // Dragging a whole polygon.
        if (_drag == EditDrag.MovePolygon && _dragPoly >= 0 && _dragPoly < viewModel.Points.Count)
        {
            MovePolygonBy(viewModel.Points[_dragPoly], pos);
            // The baseline becomes the raw pointer position even when MovePolygonBy clamped the
            // move. The pointer's offset from the polygon therefore shifts by whatever amount was
            // clamped away.
            _dragLastPos = pos;
            InvalidateDrawingPoints();
            InvalidateVisual();
            return;
        }

        // The pointer is over the floating toolbar or the zone-name box: let it
        // interact. Reset preview/hover state since we're not drawing there.
        if (editZoneControl.IsPointerOver || currentZoneLabel.IsPointerOver)
        {
            _mousePoint = null;
            ResetHover();
            ResetLabelHover();
            Cursor = Cursor.Default;
            InvalidateVisual();
            return;
        }

        // Zone-name label buttons (edit / remove): route the click ourselves since
        // the label is drawn by this overlay, not a control of its own.
        var hovered = HitTestLabel(viewModel, pos, out var hoveredZone);
        _hoverLabelKind = hovered;
        _hoverLabelZoneId = hoveredZone?.Id;
        if (hovered != LabelHit.None)
        {
            _mousePoint = null;
            ResetHover();
            // In list mode, HoveredZone keeps following whichever zone polygon contains the
            // pointer, even while a label button is hovered.
            if (viewModel.IsEditingList)
                viewModel.HoveredZone = ZoneAt(viewModel, pos);
            Cursor = VertexCursor;
            InvalidateVisual();
            return;
        }

        // List mode only highlights whole zones. Draw and edit mode tracks the rubber band and the
        // handle under the pointer.
        if (viewModel.IsEditingList)
        {
            _mousePoint = null;
            viewModel.HoveredZone = ZoneAt(viewModel, pos);
            ResetHover();
            Cursor = Cursor.Default;
        }
        else
        {
            _mousePoint = pos;
            UpdateEditHover(viewModel, pos);
        }

        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        // Leaving the control drops every preview and hover, including the list-mode zone
        // highlight.
        _mousePoint = null;
        ResetHover();
        ResetLabelHover();
        Cursor = Cursor.Default;
        if (_viewModel is { IsEditingList: true })
            _viewModel.HoveredZone = null;
        InvalidateVisual();
        base.OnPointerExited(e);
    }

    public override void Render(DrawingContext context)
    {
        if (_viewModel is not { } viewModel)
            return;

        // Saved zones are painted first, so the shapes being edited and their handles draw over
        // them.
        DrawSavedZones(context, viewModel);
        DrawEditMode(context, viewModel);
        base.Render(context);
    }

    private void DrawEditMode(DrawingContext context, PolygonEditViewModel viewModel)
    {
        foreach (var points in _drawingPoints)
        {
            // Outline: the point list already repeats its first point, so the stroke closes.
            var outline = new PolylineGeometry(points, false);
            context.DrawGeometry(_brush, _yellowPen, outline);
            // Faint shading: closed polyline with no stroke.
            var shade = new PolylineGeometry(points, true);
            context.DrawGeometry(_brush, null, shade);
        }

        var currentPoints = viewModel.CurrentPoints;
        if (currentPoints.Count > 0)
        {
            // Copies the points so the cursor can be appended as a tentative next vertex without
            // touching the view model.
            var previewPoints = new List<Point>(currentPoints);
            if (_mousePoint is { } mousePoint)
            {
                previewPoints.Add(mousePoint);
            }

            var outline = new PolylineGeometry(previewPoints, false);
            context.DrawGeometry(_brush, _yellowPen, outline);
            var shade = new PolylineGeometry(previewPoints, true);
            context.DrawGeometry(_brush, null, shade);

            // Yellow vertex dots on every confirmed point (currentPoints only holds confirmed ones).
            foreach (var p in currentPoints)
                context.DrawEllipse(Brushes.Yellow, null, p, 4, 4);

            // "Can close" halo around the first confirmed point.
            if (currentPoints.Count > 2)
            {
                bool canClose = _mousePoint is { } mp && Distance(mp, currentPoints[0]) < CloseSnapDistance;
                // The 7 px ring appears once three points exist, and it is filled red only when a
                // click at the pointer would close the polygon.
                context.DrawEllipse(canClose ? _closeHotBrush : null, _closeRingPen, currentPoints[0], 7, 7);
            }
        }

        // Rubber band: yellow dot at cursor while drawing; red when hovering within snap distance.
        if (_mousePoint is { } mp2 && !viewModel.IsEditingList)
        {
            // Uses the same snap test as OnPointerPressed, so the dot turns red exactly when a
            // click would close the polygon.
            bool canClose = currentPoints.Count > 2 && Distance(mp2, currentPoints[0]) < CloseSnapDistance;
            var dotBrush = canClose ? Brushes.Red : Brushes.Yellow;
            context.DrawEllipse(dotBrush, null, mp2, 4, 4);
        }

        // Vertex, midpoint and badge handles appear only outside list mode, which is also the only
        // mode where they can be clicked.
        if (!viewModel.IsEditingList)
            DrawEditHandles(context, viewModel);
    }

    private void DrawEditHandles(DrawingContext context, PolygonEditViewModel viewModel)
    {
        for (int p = 0; p < viewModel.Points.Count; p++)
        {
            var pts = viewModel.Points[p];
            if (pts.Count == 0) continue;

            // Midpoint insert handles (skip while dragging to avoid clutter).
            if (_drag == EditDrag.None && pts.Count >= 2)
            {
                for (int e = 0; e < pts.Count; e++)
                {
                    // Handles sit at the pixel midpoint of every edge, including the closing one,
                    // which are the same spots TryHitEdgeMidpoint tests.
                    var a = Scale(pts[e]);
                    var b = Scale(pts[(e + 1) % pts.Count]);
                    var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    bool hot = p == _hoverEdgePoly && e == _hoverEdge;
                    DrawInsertHandle(context, mid, hot);
                }
            }

            // Vertex handles.
            for (int v = 0; v < pts.Count; v++)
            {
                var center = Scale(pts[v]);
                // A vertex is highlighted while hovered or while being dragged, growing from a 5
                // px to a 6.5 px radius.
                bool hot = (p == _hoverPoly && v == _hoverVertex) ||
                           (_drag == EditDrag.MoveVertex && p == _dragPoly && v == _dragVertex);
                double r = hot ? VertexDrawRadius + 1.5 : VertexDrawRadius;
                context.DrawEllipse(hot ? _vertexHotFill : _vertexFill, _vertexRing, center, r, r);
            }
        }

        // Delete badge for the hovered vertex (only polygons with > 3 points can be thinned).
        if (_drag == EditDrag.None && _hoverPoly >= 0 && _hoverPoly < viewModel.Points.Count
            && _hoverVertex >= 0 && _hoverVertex < viewModel.Points[_hoverPoly].Count
            && viewModel.Points[_hoverPoly].Count > 3)
        {
            // Drawn at the vertex plus DeleteBadgeOffset, the same center that TryHitDeleteBadge
            // tests.
            DrawDeleteBadge(context, DeleteBadgeCenter(Scale(viewModel.Points[_hoverPoly][_hoverVertex])));
        }
    }

    private Point DeleteBadgeCenter(Point vertexPx) => vertexPx + DeleteBadgeOffset;

    private void DrawDeleteBadge(DrawingContext context, Point center)
    {
        context.DrawEllipse(_deleteBadgeFill, null, center, DeleteBadgeRadius, DeleteBadgeRadius);
        // Half-length of each stroke of the X, which fits inside the 7 px badge radius.
        double o = 3.5;
        context.DrawLine(_deleteBadgeXPen, new Point(center.X - o, center.Y - o), new Point(center.X + o, center.Y + o));
        context.DrawLine(_deleteBadgeXPen, new Point(center.X - o, center.Y + o), new Point(center.X + o, center.Y - o));
    }

    private bool TryHitDeleteBadge(PolygonEditViewModel vm, Point pos)
    {
        // Only the badge of the currently hovered vertex can be hit, so this depends on
        // UpdateEditHover having run. Invalid indices, or a polygon of three or fewer points, mean
        // no badge exists.
        if (_hoverPoly < 0 || _hoverPoly >= vm.Points.Count
            || _hoverVertex < 0 || _hoverVertex >= vm.Points[_hoverPoly].Count
            || vm.Points[_hoverPoly].Count <= 3)
            return false;

        var center = DeleteBadgeCenter(Scale(vm.Points[_hoverPoly][_hoverVertex]));
        return Distance(pos, center) <= DeleteBadgeHitRadius;
    }

    private void DrawInsertHandle(DrawingContext context, Point center, bool hot)
    {
        double r = hot ? MidDrawRadius + 1 : MidDrawRadius;
        context.DrawEllipse(hot ? _midHotFill : _midFill, null, center, r, r);
        // A "+" glyph so it's obvious clicking adds a vertex rather than dragging one.
        double o = r - 1.5;
        // The plus arms reach r - 1.5 from the center: 2.5 px normally and 3.5 px when hot.
        context.DrawLine(_midPlusPen, new Point(center.X - o, center.Y), new Point(center.X + o, center.Y));
        context.DrawLine(_midPlusPen, new Point(center.X, center.Y - o), new Point(center.X, center.Y + o));
    }

    private void DrawSavedZones(DrawingContext context, PolygonEditViewModel viewModel)
    {
        foreach (var zone in viewModel.Zones)
        {
            // The zone being edited gets neither an outline nor a label here. HitTestLabel skips
            // it the same way, so it has no invisible buttons.
            if (viewModel.EditingZoneId == zone.Id)
                continue;

            bool isHot = viewModel.HoveredZone is { } h && h.Id == zone.Id;
            var pen = isHot ? _yellowPenBold : _yellowPen;

            foreach (var normalizedPoints in zone.Points)
            {
                // Groups with fewer than two points form no edge and are skipped; the outline
                // below also needs points[0].
                if (normalizedPoints.Count < 2)
                    continue;

                var points = normalizedPoints
                    .Select(p => new Point(p.X * Bounds.Width, p.Y * Bounds.Height))
                    .ToList();

                // The shade closes implicitly, while the outline list repeats the first point
                // because it is drawn as an open polyline.
                var shade = new PolylineGeometry(points, true);
                context.DrawGeometry(_brush, null, shade);

                // Closed pen path: append same first point so the outline closes.
                var outlinePts = new List<Point>(points) { points[0] };
                var outline = new PolylineGeometry(outlinePts, false);
                context.DrawGeometry(null, pen, outline);
            }

            // The anchor covers all of the zone's groups combined, and it is null only when the
            // zone has no points at all.
            if (SavedZoneLabelAnchor(zone) is { } topCenter)
            {
                bool editHot = _hoverLabelKind == LabelHit.Edit && _hoverLabelZoneId == zone.Id;
                bool removeHot = _hoverLabelKind == LabelHit.Remove && _hoverLabelZoneId == zone.Id;
                // Saved labels always show the edit icon, and HitTestLabel builds its layout with
                // the same flag.
                DrawZoneLabel(context, zone.Name, topCenter, isHot, showEdit: true, editHot, removeHot);
            }
        }
    }

    /// <summary>
    /// Top-middle point of a set of (pixel-space) vertices: centered on their
    /// X-range, riding at the minimum Y. Shared by saved zones and the
    /// in-progress polygon so both get a label above their topmost area.
    /// </summary>
    private static Point? TopCenterAnchor(IEnumerable<Point> points)
    {
        // For example, points (10,50), (90,20) and (40,80) give X (10+90)/2 = 50 at Y 20. An empty
        // sequence returns null instead of a point built from the MaxValue and MinValue start
        // values.
        double topY = double.MaxValue, minX = double.MaxValue, maxX = double.MinValue;
        bool any = false;
        foreach (var p in points)
        {
            any = true;
            if (p.Y < topY) topY = p.Y;
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
        }
        return any ? new Point((minX + maxX) / 2, topY) : null;
    }

    /// <summary>
    /// Flattens every group of the zone and scales all points to pixels before finding the anchor.
    /// </summary>
    private Point? SavedZoneLabelAnchor(CameraZone zone)
        => TopCenterAnchor(zone.Points
            .SelectMany(g => (IEnumerable<ConfigPoint>)g)
            .Select(p => new Point(p.X * Bounds.Width, p.Y * Bounds.Height)));

    /// <summary>
    /// Committed polygons come from the pixel cache, whose repeated first points do not change the
    /// extremes. In-progress points are already pixels, so both sets mix directly.
    /// </summary>
    private Point? CurrentLabelAnchor(PolygonEditViewModel vm)
        => TopCenterAnchor(_drawingPoints
            .SelectMany(p => (IEnumerable<Point>)p)
            .Concat(vm.CurrentPoints));

    /// <summary>
    /// One translucent pill: the zone name (centered on the polygon's top edge)
    /// with two small icon buttons appended — Edit and Remove.
    /// </summary>
    private void DrawZoneLabel(DrawingContext context, string name, Point topCenter, bool hot, bool showEdit, bool editHot, bool removeHot)
    {
        // Geometry comes from BuildLabelLayout, the same function hit testing uses.
        var layout = BuildLabelLayout(name, topCenter, showEdit);

        context.DrawRectangle(
            hot ? _labelBackgroundHot : _labelBackground, null,
            new RoundedRect(new Rect(layout.Pill.X, layout.Pill.Y, layout.Pill.Width, layout.Pill.Height), 4));

        context.DrawText(layout.Name, layout.NameOrigin);

        if (layout.ShowEdit && layout.Edit is { } editIcon)
        {
            if (editHot)
                context.DrawRectangle(_iconHotBackground, null,
                    new RoundedRect(new Rect(layout.EditHit.X, layout.EditHit.Y, layout.EditHit.Width, layout.EditHit.Height), 3));
            context.DrawText(editIcon, layout.EditOrigin);
        }

        // The remove icon is always drawn; only its hover background depends on removeHot.
        if (removeHot)
            context.DrawRectangle(_iconRemoveHotBackground, null,
                new RoundedRect(new Rect(layout.RemoveHit.X, layout.RemoveHit.Y, layout.RemoveHit.Width, layout.RemoveHit.Height), 3));

        context.DrawText(layout.Remove, layout.RemoveOrigin);
    }

    /// <summary>
    /// Lays the pill out left to right: 8 px padding, the name, 8 px, the optional edit icon plus 6
    /// px, the remove icon, then 8 px.
    /// </summary>
    private LabelLayout BuildLabelLayout(string name, Point topCenter, bool showEdit)
    {
        var nameText = new FormattedText(name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            _labelTypeface, LabelFontSize, _labelText);
        var removeIcon = new FormattedText(RemoveGlyph, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            _iconTypeface, LabelFontSize, _labelText);
        var editIcon = showEdit ? new FormattedText(EditGlyph, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            _iconTypeface, LabelFontSize, _labelText) : null;

        // Height fits the taller of the name and the remove icon, plus 6 px. For example, a name
        // 60 px wide with a 10 px remove icon gives 8+60+8+10+8 = 94, and a 12 px edit icon adds
        // 12+6 for a total of 112 px.
        double height = Math.Max(nameText.Height, removeIcon.Height) + 6;
        double pillWidth = 8 + nameText.Width + 8 + removeIcon.Width + 8;
        if (showEdit) pillWidth += editIcon!.Width + 6;

        // Centers the pill on the anchor and keeps it 2 px inside the control. Math.Max prevents
        // an inverted range when the pill is wider than the control.
        double left = Math.Clamp(topCenter.X - pillWidth / 2, 2, Math.Max(2, Bounds.Width - pillWidth - 2));
        double top = topCenter.Y - 6 - height; // rides above the polygon's top edge, 6px clearance
        if (top < 2) top = topCenter.Y + 6; // not enough room above — sit below instead
        // Centers each text vertically inside the pill.
        double CenterY(double glyph) => top + (height - glyph) / 2;

        double cursor = left + 8;
        var nameOrigin = new Point(cursor, CenterY(nameText.Height));
        cursor += nameText.Width + 8;

        Point editOrigin = default;
        Rect editHit = default;
        if (showEdit)
        {
            editOrigin = new Point(cursor, CenterY(editIcon!.Height));
            // Hit rectangles extend 3 px past each icon on both sides and span the pill's full
            // height, so they are easier to hit than the glyph itself.
            editHit = new Rect(cursor - 3, top, editIcon.Width + 6, height);
            cursor += editIcon.Width + 6;
        }

        // The remove icon follows the edit icon when it is shown, otherwise it follows the name
        // directly.
        var removeOrigin = new Point(cursor, CenterY(removeIcon.Height));
        var removeHit = new Rect(cursor - 3, top, removeIcon.Width + 6, height);

        return new LabelLayout
        {
            Pill = new Rect(left, top, pillWidth, height),
            Name = nameText, NameOrigin = nameOrigin,
            ShowEdit = showEdit, Edit = editIcon, EditOrigin = editOrigin, EditHit = editHit,
            Remove = removeIcon, RemoveOrigin = removeOrigin, RemoveHit = removeHit
        };
    }

    /// <summary>
    /// Which saved zone's (edit / remove) label button the pointer is over.
    /// The zone currently being edited has no drawn label, so it's skipped here.
    /// </summary>
    private LabelHit HitTestLabel(PolygonEditViewModel vm, Point pos, out CameraZone? zone)
    {
        zone = null;
        // Zones are checked in list order, and the first rectangle containing the point wins.
        foreach (var z in vm.Zones)
        {
            if (vm.EditingZoneId == z.Id)
                continue;

            if (SavedZoneLabelAnchor(z) is not { } topCenter)
                continue;

            var layout = BuildLabelLayout(z.Name, topCenter, showEdit: true);
            // The edit and remove rectangles touch along one edge, so testing Edit first decides a
            // point lying exactly on that edge.
            if (layout.EditHit.Contains(pos))
            {
                zone = z;
                return LabelHit.Edit;
            }
            if (layout.RemoveHit.Contains(pos))
            {
                zone = z;
                return LabelHit.Remove;
            }
        }

        return LabelHit.None;
    }

    private bool TryHandleLabelClick(PolygonEditViewModel vm, Point pos, PointerPressedEventArgs e)
    {
        // Runs the view model's edit or remove command for the zone whose label button was
        // pressed, and marks the event handled. It returns false otherwise, so pointer handling
        // continues.
        switch (HitTestLabel(vm, pos, out var zone))
        {
            case LabelHit.Edit when zone is not null:
                vm.EditZoneCommand.Execute(zone);
                e.Handled = true;
                return true;

            case LabelHit.Remove when zone is not null:
                vm.RemoveZoneCommand.Execute(zone);
                e.Handled = true;
                return true;
        }

        return false;
    }

    private void ResetLabelHover()
    {
        _hoverLabelKind = LabelHit.None;
        _hoverLabelZoneId = null;
    }

    /// <summary>
    /// Standard ray-casting point-in-polygon test.
    /// </summary>
    private static bool PointInPolygon(Point p, IReadOnlyList<Point> polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];

            // An edge counts only when it straddles the horizontal line through p. This also
            // guarantees pj.Y differs from pi.Y, so the division below never divides by zero.
            if ((pi.Y > p.Y) != (pj.Y > p.Y))
            {
                // X where the edge crosses that line. Each crossing to the right of p toggles
                // inside, which is the even-odd rule. For example, for the square (0,0), (10,0),
                // (10,10), (0,10) and p = (5,5), only the vertical edges straddle Y 5, at X 0 and
                // X 10. Only the crossing at 10 lies right of 5, giving one toggle, so p is
                // inside.
                double intersectX = (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                if (p.X < intersectX)
                    inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Returns the first saved zone whose polygon contains the given pixel-space point.
    /// </summary>
    private CameraZone? ZoneAt(PolygonEditViewModel viewModel, Point point)
    {
        // Unlike DrawSavedZones and HitTestLabel, this does not skip the zone being edited. It
        // returns the first zone in list order that has a group of three or more points containing
        // the point.
        foreach (var zone in viewModel.Zones)
        {
            foreach (var group in zone.Points)
            {
                if (group.Count < 3)
                    continue;

                var polygon = group
                    .Select(p => new Point(p.X * Bounds.Width, p.Y * Bounds.Height))
                    .ToList();

                if (PointInPolygon(point, polygon))
                    return zone;
            }
        }

        return null;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Handlers move from the old view model to the new one, so a replaced view model no longer
        // triggers redraws of this control.
        if (_viewModel != null)
        {
            _viewModel.RedrawRequested -= RedrawRequested;
            _viewModel.PropertyChanged -= ViewModelPropertyChanged;
        }
        _viewModel = DataContext as PolygonEditViewModel;
        if (_viewModel != null)
        {
            _viewModel.RedrawRequested += RedrawRequested;
            _viewModel.PropertyChanged += ViewModelPropertyChanged;
        }

        // Focus is taken so the keyboard shortcuts work without a click first.
        Focus();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribes when the control leaves the visual tree; _viewModel itself is kept.
        if (_viewModel != null)
        {
            _viewModel.RedrawRequested -= RedrawRequested;
            _viewModel.PropertyChanged -= ViewModelPropertyChanged;
        }
    }

    private void ViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to these properties re-place the name box and repaint. Any other property change
        // is ignored here.
        if (e.PropertyName is nameof(PolygonEditViewModel.HoveredZone)
            or nameof(PolygonEditViewModel.SelectedZone)
            or nameof(PolygonEditViewModel.IsEditingList)
            or nameof(PolygonEditViewModel.EditingZoneId)
            or nameof(PolygonEditViewModel.CurrentZoneName)
            or nameof(PolygonEditViewModel.ZonePendingRemoval))
        {
            UpdateCurrentLabelPosition();
            InvalidateVisual();
        }
    }

    private void RedrawRequested(object? sender, EventArgs e)
    {
        // Handled like a local edit: the pixel cache is rebuilt before repainting, because the
        // normalized polygons may have changed.
        InvalidateDrawingPoints();
        InvalidateVisual();
    }

}
