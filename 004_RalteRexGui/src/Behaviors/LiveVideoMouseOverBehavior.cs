/*
 * Hides the video overlay and the mouse cursor when the pointer has not moved over the associated
 * Grid for five seconds, and shows them again on movement or while the pointer is over its child
 * named "bottomPanel". Two pointer-moved handlers feed shared state. The window-level handler
 * decides whether the pointer lies inside the grid's bounds, sets _isMouseOver and starts or stops
 * a half-second timer. The grid-level handler only refreshes the last-move time. Every path,
 * including each timer tick, ends in UpdatePanelVisibility, which recomputes visibility from that
 * state and writes IsPanelVisible and the cursor only when the result changes.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using NLog;

namespace RalteRex.Gui.Behaviors
{
    internal class LiveVideoMouseOverBehavior : Behavior<Grid>
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public static readonly StyledProperty<bool> IsPanelVisibleProperty = AvaloniaProperty.Register<LiveVideoMouseOverBehavior, bool>(nameof(IsPanelVisible));

        public bool IsPanelVisible
        {
            get => GetValue(IsPanelVisibleProperty);
            set => SetValue(IsPanelVisibleProperty, value);
        }

        private DispatcherTimer? _timer;

        private bool _isMouseOver;
        /// <summary>
        /// Time of the latest pointer move inside the grid; the panel stays visible for 5 seconds
        /// after it.
        /// </summary>
        private DateTime _lastMouseMove;

        private Grid? _bottomPanel;
        private Window? _window;

        /// <summary>
        /// The panel is visible when the pointer is on the bottom panel, or when it is over the
        /// grid and moved less than 5 seconds ago. For example, a move at 10.0 s keeps the panel up
        /// until the first timer tick after 15.0 s, so it hides within about half a second of that
        /// deadline.
        /// </summary>
        private void UpdatePanelVisibility(string from)
        {
            bool bottomPanelHover = _bottomPanel?.IsPointerOver ?? false;
            bool videoPanelHover = _isMouseOver && (DateTime.Now - _lastMouseMove) < TimeSpan.FromSeconds(5);

            bool visible = videoPanelHover;
            if (bottomPanelHover)
            {
                visible = true;
            }

            // Returning early leaves the cursor untouched when nothing changed.
            if (visible == IsPanelVisible)
            {
                return;
            }

            IsPanelVisible = visible;
            var control = AssociatedObject;
            if (control is null)
            {
                return;
            }

            if (IsPanelVisible)
            {
                control.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Arrow);
            }
            else
            {
                control.Cursor = new Avalonia.Input.Cursor(StandardCursorType.None);
            }
        }

        private void ControlMouseMove(object? sender, PointerEventArgs e)
        {
            _lastMouseMove = DateTime.Now;
            UpdatePanelVisibility("mouse_move");
        }

        /// <summary>
        /// The hit test uses window coordinates, because the window sees moves outside the grid
        /// too; that is how leaving the grid is detected.
        /// </summary>
        private void WindowPointerMoved(object? sender, PointerEventArgs e)
        {
            var control = AssociatedObject;
            if (control is null || _window is null)
            {
                return;
            }

            var pointerPos = e.GetPosition(_window);
            // TranslatePoint gives null when no transform to the window exists, and the origin is
            // used instead.
            var controlPos = control.TranslatePoint(new Point(0, 0), _window) ?? new Point(0, 0);
            var controlBounds = new Rect(controlPos, control.Bounds.Size);

            if (controlBounds.Contains(pointerPos))
            {
                _isMouseOver = true;
                _lastMouseMove = DateTime.Now;

                UpdatePanelVisibility("mouse_enter");

                // The timer lets the panel hide without any further pointer events, and only one
                // is created while the pointer stays inside.
                if (_timer is null)
                {
                    _timer = new DispatcherTimer(DispatcherPriority.Background);
                    _timer.Interval = TimeSpan.FromMilliseconds(500);
                    _timer.Tick += TimerTick;
                    _timer.Start();
                }
            }
            else
            {
                _isMouseOver = false;

                UpdatePanelVisibility("mouse_leave");

                // Outside the grid no timeout is pending, so the timer is dropped and a new one is
                // made on the next entry.
                if (_timer is not null)
                {
                    _timer.Tick -= TimerTick;
                    _timer.Stop();
                    _timer = null;
                }
            }
        }

        private void TimerTick(object? sender, EventArgs e)
        {
            UpdatePanelVisibility("timer_tick");
        }

        protected override void OnAttachedToVisualTree()
        {
            var control = AssociatedObject;
            if (control is not null)
            {
                _isMouseOver = control.IsPointerOver;

                // Passing true for handledEventsToo means moves already handled by child controls
                // still refresh the timestamp.
                control.AddHandler(InputElement.PointerMovedEvent, ControlMouseMove, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

                // First throws when no child is named bottomPanel, so the grid must contain one.
                _bottomPanel = (Grid)control.Children.First(c => c.Name == "bottomPanel");

                // Only a Window host gets the window-level handler; with any other top level,
                // _window stays null and WindowPointerMoved never runs.
                _window = TopLevel.GetTopLevel(control) as Window;
                _window?.AddHandler(InputElement.PointerMovedEvent, WindowPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            }

            // Call base method at the end
            base.OnAttachedToVisualTree();
        }

        protected override void OnDetachedFromVisualTree()
        {
            // Cleanup the event handler...
            AssociatedObject?.RemoveHandler(InputElement.PointerMovedEvent, ControlMouseMove);
            _window?.RemoveHandler(InputElement.PointerMovedEvent, WindowPointerMoved);

            // Call base method at the end
            base.OnDetachedFromVisualTree();
        }
    }
}
