/*
 * Lets the user draw, select, move, resize and remove rectangles over the area of the control. The
 * rectangles are kept in an IRectangleEditor view model as fractions of the control's size, and
 * every hit test and render scales them to pixels using the current Bounds. A press picks the
 * mode: a badge click (done or remove), an edge drag (resize), a body drag (move), or drawing a
 * new rectangle on empty space. Pointer moves either update the hover cursor and badges or apply
 * the active drag, and release commits a drawn rectangle and resets the state. The view model
 * comes from DataContext, and its RedrawRequested event triggers repaints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using RalteRex.Common.Configuration;
using RalteRex.Gui.LiveCamera.ViewModels;
using NLog;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class RectangleEditControl : UserControl
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly List<Rect> _rectangles = new();
    /// <summary>
    /// Normal outline pen; the selected rectangle is drawn with the bold pen below instead.
    /// </summary>
    private readonly Pen _yellowPen;
    private readonly Pen _yellowPenBold;
    /// <summary>
    /// Pixel point where a new rectangle drag began. A non-null value means drawing is in progress,
    /// and it also turns off hover detection in OnPointerMoved.
    /// </summary>
    private Point? _startPoint;
    private Point? _currentPoint;
    private IRectangleEditor? _viewModel;
    /// <summary>
    /// Index into the view model's Rectangles list. A left press on an edge or body sets it, and so
    /// does a right click on a body. Every pointer release clears it.
    /// </summary>
    private int? _selectedRectangleIndex;
    /// <summary>
    /// Set only by a left press on a rectangle body. It excludes _isResizing, because each press
    /// branch sets only one of the two.
    /// </summary>
    private bool _isMoving;
    private bool _isResizing;
    /// <summary>
    /// The side or corner grabbed for the current resize. UpdateRectangleSize switches on it to
    /// decide which coordinates follow the pointer.
    /// </summary>
    private Edge _resizeEdge = Edge.None;
    /// <summary>
    /// Baseline for incremental drags. Each move applies only the change since the previous event
    /// and then advances this point, so deltas never accumulate twice.
    /// </summary>
    private Point _lastMousePosition;
    /// <summary>
    /// A pointer closer than this many pixels (strictly less) to a side line counts as being on
    /// that side.
    /// </summary>
    private const double EDGE_DETECTION_THRESHOLD = 5.0; // пикселей

    // Активный прямоугольник под курсором, для отрисовки бейджей
    private int? _hoveredRectangleIndex;
    /// <summary>
    /// Which badge of the hovered rectangle is under the pointer. Render uses it to brighten that
    /// badge only.
    /// </summary>
    private Badge _hoveredBadge = Badge.None;
    /// <summary>
    /// Side length in pixels of both square badges (done and remove).
    /// </summary>
    private const double CLOSE_BUTTON_SIZE = 16;
    /// <summary>
    /// Horizontal space in pixels between the done badge and the remove badge.
    /// </summary>
    private const double BADGE_GAP = 3.0;

    public RectangleEditControl()
    {
        // Clipping keeps handles and badges that stick out past the edges from drawing outside the
        // control.
        ClipToBounds = true;
        // A transparent, non-null background makes the whole area hit-testable, so presses on
        // empty space reach the control and can start drawing.
        Background = Brushes.Transparent;

        _yellowPen = new Pen
        {
            Brush = Brushes.Yellow,
            Thickness = 1.5,
            LineCap = PenLineCap.Round
        };

        _yellowPenBold = new Pen
        {
            Brush = Brushes.Yellow,
            Thickness = 3.0,
            LineCap = PenLineCap.Round
        };

        // Called after the pens are built so that they exist before any render can happen.
        InitializeComponent();
    }

    /// <summary>
    /// Left press: finds the best hit among existing rectangles and starts a badge action, a resize
    /// or a move. If nothing is hit, it falls through and starts drawing. Right press only selects.
    /// Any other button cancels a pending draw. Without a view model every press is ignored.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // A local copy keeps the whole handler on one view model, even if DataContext changes
        // during it.
        var vm = _viewModel;
        if (vm == null)
            return;

        // Обрабатываем только мышь
        if (e.Pointer.Type != PointerType.Mouse)
            return;

        var point = e.GetCurrentPoint(this);
        var mousePosition = point.Position;
        // Records the baseline that the first move or resize delta is measured from.
        _lastMousePosition = mousePosition;

        if (point.Properties.IsLeftButtonPressed)
        {
            // Сначала ищем бейджи, края и тела уже существующих прямоугольников
            var hitRectangles = new List<(int Index, Rect Rect, double Area, Badge Badge, Edge Edge)>();

            // Collects every rectangle under the pointer, not just the first one found. The
            // reverse order also matters: OrderBy is stable, so on equal priority and area the
            // higher index, which is added first, wins.
            for (int i = vm.Rectangles.Count - 1; i >= 0; i--)
            {
                var relativeRect = vm.Rectangles[i];
                // Converts fractions to pixels, e.g. X = 0.25 on a 400 px wide control gives 100
                // px.
                var scaledRect = new Rect(
                    relativeRect.X * Bounds.Width,
                    relativeRect.Y * Bounds.Height,
                    relativeRect.Width * Bounds.Width,
                    relativeRect.Height * Bounds.Height);

                var area = scaledRect.Width * scaledRect.Height;
                // Badges lie inside the rectangle's top-right corner, so they are tested first.
                // The continue stops the same rectangle from also being recorded as an edge or
                // body hit.
                var badge = HitBadge(scaledRect, mousePosition);
                if (badge != Badge.None)
                {
                    hitRectangles.Add((i, scaledRect, area, badge, Edge.None));
                    continue;
                }

                // The pattern both tests that an edge was found and binds it to edge in one step.
                if (GetEdge(mousePosition, scaledRect) is not Edge.None and var edge)
                    hitRectangles.Add((i, scaledRect, area, Badge.None, edge));
                else if (IsPointInRect(mousePosition, scaledRect))
                    hitRectangles.Add((i, scaledRect, area, Badge.None, Edge.None));
            }

            if (hitRectangles.Count > 0)
            {
                // Сортируем по приоритету (бейдж > край > тело) и минимальной площади
                var bestHit = hitRectangles
                    .OrderBy(r => r.Badge == Badge.None ? r.Edge != Edge.None ? 1 : 2 : 0)
                    .ThenBy(r => r.Area)
                    .First();
                
                var targetIndex = bestHit.Index;

                if (bestHit.Badge != Badge.None)
                {
                    // Done closes the editor through the view model rather than changing any
                    // rectangle.
                    if (bestHit.Badge == Badge.Remove)
                        vm.RemoveRectangle(targetIndex);
                    else
                        vm.CloseEditor();
                    // Hover state is cleared because a removal can shift indices, and the
                    // remembered hover index could then point at another rectangle.
                    _hoveredRectangleIndex = null;
                    _hoveredBadge = Badge.None;

                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
                else if (bestHit.Edge != Edge.None)
                {
                    _selectedRectangleIndex = targetIndex;
                    _isResizing = true;
                    _resizeEdge = bestHit.Edge;
                    // Capture keeps move and release events coming even when the pointer leaves
                    // the control during the drag.
                    e.Pointer.Capture(this);
                    e.Handled = true;
                    return;
                }
                else
                {
                    _selectedRectangleIndex = targetIndex;
                    _isMoving = true;
                    e.Pointer.Capture(this);
                    e.Handled = true;
                    return;
                }
                
            }
        }

        // Right press: selects the smallest rectangle whose body contains the pointer. Badges and
        // edges are ignored, and the event is not marked handled.
        if (point.Properties.IsRightButtonPressed)
        {
            // Правый клик на фигуре — выбирает фигуру
            var candidates = new List<(int index, double area)>();

            for (int i = vm.Rectangles.Count - 1; i >= 0; i--)
            {
                var relativeRect = vm.Rectangles[i];
                var scaledRect = new Rect(
                    relativeRect.X * Bounds.Width,
                    relativeRect.Y * Bounds.Height,
                    relativeRect.Width * Bounds.Width,
                    relativeRect.Height * Bounds.Height);

                if (!IsPointInRect(mousePosition, scaledRect)) continue;

                var area = scaledRect.Width * scaledRect.Height;
                candidates.Add((i, area));
            }

            // With no candidates, the previous selection is left as it was.
            if (candidates.Count > 0)
            {
                _selectedRectangleIndex = candidates.OrderBy(r => r.area).First().index;
                InvalidateVisual();
            }

            return;
        }
        else if (!point.Properties.IsLeftButtonPressed)
        {
            // Рисование начинается только левой кнопкой
            _startPoint = null;
            return;
        }

        // Если не начали перетаскивание или изменение размера, начинаем рисование новой области
        _selectedRectangleIndex = null;
        _isMoving = false;
        _isResizing = false;
        _resizeEdge = Edge.None;
        _startPoint = mousePosition;
        e.Pointer.Capture(this);
        // Current equals start, so the first render shows a zero-size dashed rectangle until the
        // pointer moves.
        _currentPoint = _startPoint;
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Updates the cursor and hover badges when idle, and otherwise drives the active resize, move
    /// or drawing. It repaints on every move so that hover highlighting tracks the pointer.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_viewModel == null)
            return;

        var mousePosition = e.GetPosition(this);

        Avalonia.Input.Cursor? cursor = Avalonia.Input.Cursor.Default;
        var cursorChanged = false;
        // Hover state is cleared on every move and only set again if the idle hit test below finds
        // something.
        _hoveredRectangleIndex = null;
        _hoveredBadge = Badge.None;

        // Определяем курсор, когда не идет активное редактирование
        if (!_isMoving && !_isResizing && _startPoint == null)
        {
            // Сначала ищем бейджи, края и тела уже существующих прямоугольников
            var hitCandidates = new List<(int index, Rect scaledRect, double area, Edge edge, Badge badge)>();

            for (int i = _viewModel.Rectangles.Count - 1; i >= 0; i--)
            {
                var relativeRect = _viewModel.Rectangles[i];
                var scaledRect = new Rect(
                    relativeRect.X * Bounds.Width,
                    relativeRect.Y * Bounds.Height,
                    relativeRect.Width * Bounds.Width,
                    relativeRect.Height * Bounds.Height);

                var area = scaledRect.Width * scaledRect.Height;

                var badge = HitBadge(scaledRect, mousePosition);
                if (badge != Badge.None)
                {
                    hitCandidates.Add((i, scaledRect, area, Edge.None, badge));
                    continue;
                }

                if (GetEdge(mousePosition, scaledRect) is not Edge.None and var edge)
                    hitCandidates.Add((i, scaledRect, area, edge, Badge.None));
                else if (IsPointInRect(mousePosition, scaledRect))
                    hitCandidates.Add((i, scaledRect, area, Edge.None, Badge.None));
            }

            if (hitCandidates.Count > 0)
            {
                // Сортируем по приоритету (бейдж > край > тело) и минимальной площади
                var bestHit = hitCandidates
                    .OrderBy(r => r.badge != Badge.None ? 0 : r.edge != Edge.None ? 1 : 2)
                    .ThenBy(r => r.area)
                    .First();

                // Обновляем курсор на основе приоритета
                _hoveredRectangleIndex = bestHit.index;
                if (bestHit.badge != Badge.None)
                {
                    // Показываем курсор-указатель для бейджа
                    _hoveredBadge = bestHit.badge;
                    cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
                }
                else if (bestHit.edge != Edge.None)
                {
                    // Opposite corners share one diagonal cursor: TopLeft and BottomRight use one,
                    // TopRight and BottomLeft the other.
                    cursor = bestHit.edge switch
                    {
                        Edge.TopLeft or Edge.BottomRight => new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.TopLeftCorner),
                        Edge.TopRight or Edge.BottomLeft => new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.TopRightCorner),
                        Edge.Left or Edge.Right => new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeWestEast),
                        Edge.Top or Edge.Bottom => new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeNorthSouth),
                        _ => cursor
                    };
                }
                else
                {
                    cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeAll);
                }

                cursorChanged = true;
            }

            if (cursorChanged)
                Cursor = cursor;
            else
                Cursor = Avalonia.Input.Cursor.Default;
        }
        else
        {
            // Если активен режим изменения размера, перемещения или рисования, используем курсор по умолчанию
            Cursor = Avalonia.Input.Cursor.Default;
        }

        // Resize is checked before move. Each needs a selected index, because the update methods
        // read that index from the view model.
        if (_isResizing && _selectedRectangleIndex.HasValue)
        {
            UpdateRectangleSize(mousePosition);
        }
        else if (_isMoving && _selectedRectangleIndex.HasValue)
        {
            UpdateRectanglePosition(mousePosition);
        }
        else if (_startPoint != null)
        {
            _currentPoint = mousePosition;
        }

        // Marked handled only while a drag or drawing is active, so idle hovering still reaches
        // other handlers.
        if (_isMoving || _isResizing || _startPoint != null)
            e.Handled = true;

        InvalidateVisual();
    }

    /// <summary>
    /// Commits a drawn rectangle if it is large enough, then resets all drag, drawing and selection
    /// state and releases the pointer capture.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        var vm = _viewModel;
        if (vm == null)
            return;

        // Computed before the reset below, which would otherwise erase whether this control had
        // captured the pointer.
        var hasCapture = _isMoving || _isResizing || _startPoint != null;

        if (_startPoint != null && _currentPoint != null)
        {
            var rect = CreateRect(_startPoint.Value, _currentPoint.Value);
            // Both sides must exceed 5 px. For example, a drag from (10,10) to (14,100) is 4 px
            // wide and is dropped.
            if (rect.Width > 5 && rect.Height > 5) // Минимальный размер прямоугольника
            {
                // Преобразуем в относительные координаты (0.0-1.0)
                var relativeRect = new CameraRect
                {
                    X = rect.X / Bounds.Width,
                    Y = rect.Y / Bounds.Height,
                    Width = rect.Width / Bounds.Width,
                    Height = rect.Height / Bounds.Height
                };

                vm.AddRectangle(relativeRect);
            }
        }

        _startPoint = null;
        _currentPoint = null;
        // Selection is cleared on every release, including the release of a right click that just
        // selected a rectangle.
        _selectedRectangleIndex = null;
        _isMoving = false;
        _isResizing = false;
        _resizeEdge = Edge.None;
        InvalidateVisual();

        // Capture is released only if one of the press branches took it.
        if (hasCapture)
        {
            e.Pointer.Capture(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Cancels drawing and dragging if capture is taken away. Unlike release, it keeps the selected
    /// index and adds no rectangle.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        _startPoint = null;
        _currentPoint = null;
        _isMoving = false;
        _isResizing = false;
        _resizeEdge = Edge.None;
        InvalidateVisual();
        base.OnPointerCaptureLost(e);
    }

    /// <summary>
    /// Normalises two corners in any order into a rectangle with positive size, e.g. (50,80) and
    /// (10,20) give x 10, y 20, width 40, height 60.
    /// </summary>
    private Rect CreateRect(Point p1, Point p2)
    {
        var x = Math.Min(p1.X, p2.X);
        var y = Math.Min(p1.Y, p2.Y);
        var width = Math.Abs(p2.X - p1.X);
        var height = Math.Abs(p2.Y - p1.Y);
        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// Measures the distance to each side line along one axis only. Corners are checked before
    /// sides, so a point near both the left and top lines returns TopLeft rather than Left.
    /// </summary>
    private Edge GetEdge(Point mousePosition, Rect rect)
    {
        var onLeft = Math.Abs(mousePosition.X - rect.Left) < EDGE_DETECTION_THRESHOLD;
        var onRight = Math.Abs(mousePosition.X - rect.Right) < EDGE_DETECTION_THRESHOLD;
        var onTop = Math.Abs(mousePosition.Y - rect.Top) < EDGE_DETECTION_THRESHOLD;
        var onBottom = Math.Abs(mousePosition.Y - rect.Bottom) < EDGE_DETECTION_THRESHOLD;

        if (onLeft && onTop) return Edge.TopLeft;
        if (onRight && onTop) return Edge.TopRight;
        if (onLeft && onBottom) return Edge.BottomLeft;
        if (onRight && onBottom) return Edge.BottomRight;
        if (onLeft) return Edge.Left;
        if (onRight) return Edge.Right;
        if (onTop) return Edge.Top;
        if (onBottom) return Edge.Bottom;

        return Edge.None;
    }

    private bool IsPointInRect(Point point, Rect rect)
    {
        // Inclusive on all four sides, so a point exactly on the border counts as inside.
        return point.X >= rect.Left && point.X <= rect.Right &&
               point.Y >= rect.Top && point.Y <= rect.Bottom;
    }

    // Область кнопки "удаление"
    private Rect GetRemoveButtonRect(Rect rect)
    {
        const double gap = 2;
        return new Rect(rect.Right - CLOSE_BUTTON_SIZE - gap, rect.Top + gap, CLOSE_BUTTON_SIZE, CLOSE_BUTTON_SIZE);
    }

    // Область кнопки "готово"
    private Rect GetDoneButtonRect(Rect rect)
    {
        // Placed just left of the remove badge. With Right 300: x = 300 - 32 - 2 - 3 = 263, so it
        // spans 263 to 279 and leaves a 3 px gap before 282.
        const double gap = 2;
        return new Rect(rect.Right - (CLOSE_BUTTON_SIZE * 2) - gap - BADGE_GAP, rect.Top + gap, CLOSE_BUTTON_SIZE, CLOSE_BUTTON_SIZE);
    }

    /// <summary>
    /// Remove is tested before Done. The two areas do not overlap, so the order only sets which
    /// check runs first.
    /// </summary>
    private Badge HitBadge(Rect scaledRect, Point position)
    {
        if (GetRemoveButtonRect(scaledRect).Contains(position))
            return Badge.Remove;
        if (GetDoneButtonRect(scaledRect).Contains(position))
            return Badge.Done;
        return Badge.None;
    }


    /// <summary>
    /// Works in fractional space: X is kept in [0, 1 - Width], and the width is then cut to
    /// whatever remains. Example: X 0.9 with Width 0.2 becomes X 0.8 with Width 0.2, so the size is
    /// kept. A width over 1 gives X 0 and Width 1.
    /// </summary>
    private CameraRect ClampRectToBounds(Rect rect)
    {
        // Ограничиваем прямоугольник, чтобы он не выходил за границы виджета
        var clampedX = Math.Max(0, Math.Min(rect.X, 1 - rect.Width));
        var clampedY = Math.Max(0, Math.Min(rect.Y, 1 - rect.Height));
        var clampedWidth = Math.Max(0, Math.Min(rect.Width, 1 - clampedX));
        var clampedHeight = Math.Max(0, Math.Min(rect.Height, 1 - clampedY));
        
        return new CameraRect
        {
            X = clampedX,
            Y = clampedY,
            Width = clampedWidth,
            Height = clampedHeight
        };
    }

    /// <summary>
    /// Shifts the selected rectangle by the pixel delta since the last event, converted to a
    /// fraction. Example: 20 px on a 400 px wide control adds 0.05 to X. Clamping keeps the
    /// rectangle inside the control without shrinking it.
    /// </summary>
    private void UpdateRectanglePosition(Point newPosition)
    {
        if (_selectedRectangleIndex == null || _viewModel == null)
            return;

        var deltaX = newPosition.X - _lastMousePosition.X;
        var deltaY = newPosition.Y - _lastMousePosition.Y;

        var selectedRectIndex = _selectedRectangleIndex.Value;
        var currentRelativeRect = _viewModel.Rectangles[selectedRectIndex];
        
        var newRelativeRect = new Rect(
            currentRelativeRect.X + (deltaX / Bounds.Width),
            currentRelativeRect.Y + (deltaY / Bounds.Height),
            currentRelativeRect.Width,
            currentRelativeRect.Height);

        // Ограничиваем, чтобы прямоугольник не выходил за границы виджета
        var clampedRect = ClampRectToBounds(newRelativeRect);
        _viewModel.UpdateRectangle(selectedRectIndex, clampedRect);

        // The baseline advances to the raw pointer position even when clamping held the rectangle
        // back, so distance lost against a border is not made up when the pointer comes back.
        _lastMousePosition = newPosition;
    }


    /// <summary>
    /// Resizes the selected rectangle by moving only the grabbed side or corner, working in pixels.
    /// The pointer is clamped to the control first, and the result is converted back to fractions
    /// and clamped again.
    /// </summary>
    private void UpdateRectangleSize(Point newPosition)
    {
        if (_selectedRectangleIndex == null || _viewModel == null)
            return;

        var deltaX = newPosition.X - _lastMousePosition.X;
        var deltaY = newPosition.Y - _lastMousePosition.Y;

        var selectedRectIndex = _selectedRectangleIndex.Value;
        var currentRelativeRect = _viewModel.Rectangles[selectedRectIndex];
        var currentScaledRect = new Rect(
            currentRelativeRect.X * Bounds.Width,
            currentRelativeRect.Y * Bounds.Height,
            currentRelativeRect.Width * Bounds.Width,
            currentRelativeRect.Height * Bounds.Height);

        var newScaledX = currentScaledRect.X;
        var newScaledY = currentScaledRect.Y;
        var newScaledWidth = currentScaledRect.Width;
        var newScaledHeight = currentScaledRect.Height;

        // Ограничиваем курсор границами виджета
        var clampedPosition = new Point(
            Math.Clamp(newPosition.X, 0, Bounds.Width),
            Math.Clamp(newPosition.Y, 0, Bounds.Height));
        // Deltas are recomputed from the clamped position, so dragging outside the control cannot
        // push a side past the border.
        deltaX = clampedPosition.X - _lastMousePosition.X;
        deltaY = clampedPosition.Y - _lastMousePosition.Y;

        switch (_resizeEdge)
        {
            // The left side moves only if it stays more than 5 px left of the right side. X is
            // floored at 0, and width is recomputed so that the right side stays fixed.
            case Edge.Left:
                if (currentScaledRect.Right - 5 > currentScaledRect.X + deltaX)
                {
                    newScaledX = Math.Max(0, currentScaledRect.X + deltaX);
                    newScaledWidth = currentScaledRect.Right - newScaledX;
                }
                break;
            // The right side may grow only up to the control's right edge, and the width never
            // drops below 5. Example: on 400 px with X 300 and Width 50, a delta of 80 gives
            // min(100, 130) = 100.
            case Edge.Right:
                newScaledWidth = Math.Min(Bounds.Width - newScaledX, newScaledWidth + deltaX);
                newScaledWidth = Math.Max(5, newScaledWidth);
                break;
            // Same rule as Left on the vertical axis: the bottom stays fixed and the top stops 5
            // px above it.
            case Edge.Top:
                if (currentScaledRect.Bottom - 5 > currentScaledRect.Y + deltaY)
                {
                    newScaledY = Math.Max(0, currentScaledRect.Y + deltaY);
                    newScaledHeight = currentScaledRect.Bottom - newScaledY;
                }
                break;
            // Same rule as Right on the vertical axis, limited by the control's height.
            case Edge.Bottom:
                newScaledHeight = Math.Min(Bounds.Height - newScaledY, newScaledHeight + deltaY);
                newScaledHeight = Math.Max(5, newScaledHeight);
                break;
            // Each corner applies the two side rules independently, so one axis can be blocked
            // while the other still moves.
            case Edge.TopLeft:
                if (currentScaledRect.Right - 5 > currentScaledRect.X + deltaX)
                {
                    newScaledX = Math.Max(0, currentScaledRect.X + deltaX);
                    newScaledWidth = currentScaledRect.Right - newScaledX;
                }
                if (currentScaledRect.Bottom - 5 > currentScaledRect.Y + deltaY)
                {
                    newScaledY = Math.Max(0, currentScaledRect.Y + deltaY);
                    newScaledHeight = currentScaledRect.Bottom - newScaledY;
                }
                break;
            case Edge.TopRight:
                newScaledWidth = Math.Min(Bounds.Width - newScaledX, newScaledWidth + deltaX);
                newScaledWidth = Math.Max(5, newScaledWidth);
                if (currentScaledRect.Bottom - 5 > currentScaledRect.Y + deltaY)
                {
                    newScaledY = Math.Max(0, currentScaledRect.Y + deltaY);
                    newScaledHeight = currentScaledRect.Bottom - newScaledY;
                }
                break;
            case Edge.BottomLeft:
                if (currentScaledRect.Right - 5 > currentScaledRect.X + deltaX)
                {
                    newScaledX = Math.Max(0, currentScaledRect.X + deltaX);
                    newScaledWidth = currentScaledRect.Right - newScaledX;
                }
                newScaledHeight = Math.Min(Bounds.Height - newScaledY, newScaledHeight + deltaY);
                newScaledHeight = Math.Max(5, newScaledHeight);
                break;
            case Edge.BottomRight:
                newScaledWidth = Math.Min(Bounds.Width - newScaledX, newScaledWidth + deltaX);
                newScaledWidth = Math.Max(5, newScaledWidth);
                newScaledHeight = Math.Min(Bounds.Height - newScaledY, newScaledHeight + deltaY);
                newScaledHeight = Math.Max(5, newScaledHeight);
                break;
        }

        var newScaledRect = new Rect(newScaledX, newScaledY, newScaledWidth, newScaledHeight);
        // Commits only when both sides exceed 5 px. Since the Right and Bottom rules floor at
        // exactly 5, shrinking to that floor leaves the stored rectangle unchanged.
        if (newScaledRect is { Width: > 5, Height: > 5 })
        {
            var newRelativeRect = new Rect(
                newScaledRect.X / Bounds.Width,
                newScaledRect.Y / Bounds.Height,
                newScaledRect.Width / Bounds.Width,
                newScaledRect.Height / Bounds.Height);

            var clampedRect = ClampRectToBounds(newRelativeRect);
            _viewModel.UpdateRectangle(selectedRectIndex, clampedRect);
            _lastMousePosition = clampedPosition;
        }
        else
        {
            // The baseline advances even when nothing was committed, so the next delta starts from
            // here.
            _lastMousePosition = clampedPosition;
        }
    }

    /// <summary>
    /// Draws every stored rectangle scaled to the current size, plus handles and badges for the
    /// selected or hovered one, plus the dashed preview of a rectangle being drawn. Later
    /// rectangles paint over earlier ones.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var vm = _viewModel;
        if (vm == null)
            return;

        // Отрисовываем сохраненные прямоугольники
        for (var i = 0; i < vm.Rectangles.Count; i++)
        {
            var relativeRect = vm.Rectangles[i];
            var scaledRect = new Rect(
                relativeRect.X * Bounds.Width,
                relativeRect.Y * Bounds.Height,
                relativeRect.Width * Bounds.Width,
                relativeRect.Height * Bounds.Height);

            // В режиме DrawAsDetectionArea рисуем область детекции общим рендерером
            if (vm.DrawAsDetectionArea)
            {
                // In this mode the outline comes from the shared DetectionRenderer, and the
                // selected rectangle gets no bold pen, only handles.
                DetectionRenderer.DrawDetectionArea(context, scaledRect);
            }
            else
            {
                // Comparing with the nullable index is false when nothing is selected, so every
                // rectangle then gets the thin pen.
                var pen = i == _selectedRectangleIndex ? _yellowPenBold : _yellowPen;
                context.DrawRectangle(null, pen, scaledRect);
            }

            // Контрольные точки

            if (i == _selectedRectangleIndex)
            {
                // Eight filled handles of radius 6, at the four corners and the four side
                // midpoints.
                const double octSize = 6;
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Left, scaledRect.Top), octSize, octSize);
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Right, scaledRect.Top), octSize, octSize);
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Left, scaledRect.Bottom), octSize, octSize);
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Right, scaledRect.Bottom), octSize, octSize);
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Left, scaledRect.Top + scaledRect.Height / 2), octSize, octSize);
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Right, scaledRect.Top + scaledRect.Height / 2), octSize, octSize);
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Left + scaledRect.Width / 2, scaledRect.Top), octSize, octSize);
                context.DrawEllipse(Brushes.Yellow, null, new Point(scaledRect.Left + scaledRect.Width / 2, scaledRect.Bottom), octSize, octSize);
            }

            // Badges appear only on the hovered or selected rectangle, and are drawn after its
            // outline so they lie on top.
            if (i != _hoveredRectangleIndex && i != _selectedRectangleIndex) continue;

            // Рисуем бейджи для наведенного или выбранного прямоугольника
            var hover = i == _hoveredRectangleIndex;

            // Значки рисуются белым, чтобы они были контрастны на любом фоне
            var okPen = new Pen(Brushes.White, 2, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);

            // Keeps the glyph strokes 4 px inside each 16 px badge.
            const double glyphInset = 4;

            var doneRect = GetDoneButtonRect(scaledRect);
            context.DrawRectangle(new SolidColorBrush(
                    hover && _hoveredBadge == Badge.Done ? Color.FromRgb(90, 90, 90) : Color.FromRgb(58, 58, 58)),
                null, doneRect);
            // Two strokes form a check mark whose corner is 1 px left of the badge centre.
            context.DrawLine(okPen,
                new Point(doneRect.Left + glyphInset, doneRect.Center.Y),
                new Point(doneRect.Center.X - 1, doneRect.Bottom - glyphInset));
            context.DrawLine(okPen,
                new Point(doneRect.Center.X - 1, doneRect.Bottom - glyphInset),
                new Point(doneRect.Right - glyphInset, doneRect.Top + glyphInset));

            var removeRect = GetRemoveButtonRect(scaledRect);
            context.DrawRectangle(
                new SolidColorBrush(hover && _hoveredBadge == Badge.Remove ? Colors.Red : Colors.DarkRed),
                null, removeRect);
            // Two crossing diagonals form the remove glyph.
            context.DrawLine(okPen,
                new Point(removeRect.Left + glyphInset, removeRect.Top + glyphInset),
                new Point(removeRect.Right - glyphInset, removeRect.Bottom - glyphInset));
            context.DrawLine(okPen,
                new Point(removeRect.Right - glyphInset, removeRect.Top + glyphInset),
                new Point(removeRect.Left + glyphInset, removeRect.Bottom - glyphInset));
        }

        // Отрисовываем текущий рисуемый прямоугольник
        if (_startPoint != null && _currentPoint != null)
        {
            var rect = CreateRect(_startPoint.Value, _currentPoint.Value);
            var pen = new Pen
            {
                Brush = Brushes.Yellow,
                Thickness = 1.0,
                LineCap = PenLineCap.Round,
                DashStyle = DashStyle.Dash
            };
            context.DrawRectangle(pen, rect);
        }

        base.Render(context);
    }

    /// <summary>
    /// Moves the redraw subscription from the old view model to the new one, so an old model can no
    /// longer trigger repaints. A DataContext that is not an IRectangleEditor leaves _viewModel
    /// null, and every pointer handler and Render then return early.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        if (_viewModel != null)
            _viewModel.RedrawRequested -= RedrawRequested;

        _viewModel = DataContext as IRectangleEditor;

        if (_viewModel != null)
            _viewModel.RedrawRequested += RedrawRequested;

        // Takes keyboard focus whenever the view model changes.
        Focus();
    }

    /// <summary>
    /// Unsubscribes from the view model's redraw event when the control leaves the visual tree.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_viewModel != null)
            _viewModel.RedrawRequested -= RedrawRequested;
    }

    private void RedrawRequested(object? sender, EventArgs e)
    {
        InvalidateVisual();
    }

    /// <summary>
    /// Which side or corner of a rectangle the pointer is within the threshold of. None means the
    /// pointer is not near any side.
    /// </summary>
    private enum Edge
    {
        None,
        Left,
        Right,
        Top,
        Bottom,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    // Какой бейдж редактирования на прямоугольнике задевает мышь
    private enum Badge
    {
        None,
        Done,
        Remove
    }
}
