/*
 * Shows a pipeline graph, supplied as DOT text by a callback, in a zoomable and pannable window.
 * Load pulls the DOT, keeps a copy in a temp file, hands it to the Graph control and reports the
 * result in StatusText. An optional two-second timer re-reads the graph without resetting the
 * view. Every zoom change goes through ApplyZoom, which pushes the scale and the visible rectangle
 * to Graph. Pointer handlers provide left-drag panning, middle-click auto-scroll, double-click bin
 * toggling and label tooltips, and export renders the same DOT to SVG through Graphviz.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Animation;
using RalteRex.Common.Helpers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using NLog;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class PipelineGraphWindow : Window
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Called on every Load and WriteSvg, so each read reflects the pipeline at that moment; a null
    /// or blank result means there is nothing to show.
    /// </summary>
    private readonly Func<string> _getDot;
    private readonly string _pipelineName;
    private DispatcherTimer? _liveTimer;
    /// <summary>
    /// Shared by all zoom paths: Fit clamps it to 0.05–1.0 and never enlarges, while manual and
    /// wheel zoom allow 0.05–8.0.
    /// </summary>
    private double _zoom = 1.0;
    private bool _panning;
    private Point _panOrigin;
    /// <summary>
    /// Captured at press so each move sets the offset from the total drag delta instead of adding
    /// up per-event steps.
    /// </summary>
    private Vector _panOffsetAtStart;

    /// <summary>
    /// The callback returns null, so Load shows the not-connected message.
    /// </summary>
    public PipelineGraphWindow() : this(() => null, string.Empty) { }

    public PipelineGraphWindow(Func<string> getDot, string pipelineName)
    {
        InitializeComponent();
        // Tunnel routing lets OnWheel see the wheel before the ScrollViewer does, so Ctrl and
        // Shift wheels can be claimed before they become a vertical scroll.
        AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        _getDot = getDot;
        _pipelineName = pipelineName;
        Title = string.IsNullOrEmpty(pipelineName) ? "Pipeline Graph" : $"Pipeline Graph ({pipelineName})";
        // Runs last because it reads _getDot and _pipelineName.
        Load();
    }

    // --- Reading --------------------------------------------------------

    private void Load(bool refit = true)
    {
        try
        {
            var dot = _getDot();
            if (string.IsNullOrWhiteSpace(dot))
            {
                StatusText.Text = "No pipeline to show — the camera is not connected.";
                return;
            }

            // Keep a copy of the last graph read on disk
            var dotPath = Path.Combine(EnvHelper.GetTempPath(), "gst-graph.dot");
            // The same file is overwritten on every read, including live re-reads.
            File.WriteAllText(dotPath, dot);

            Graph.SetGraph(dot);

            // Reads GraphSize after SetGraph, so the size shown is that of the new graph.
            StatusText.Text = $"{_pipelineName}  ·  read {DateTime.Now:HH:mm:ss}  ·  {Graph.GraphSize.Width:0}×{Graph.GraphSize.Height:0} pt  ·  {dotPath}";

            // Reset the zoom on the first read and on a manual Refresh; a live re-read keeps the
            // zoom and scroll position so the user isn't snapped back every two seconds
            if (refit)
                ActualSize();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to render the pipeline graph");
            StatusText.Text = "Failed to render the graph: " + ex.Message;
        }
    }

    private void LiveToggleChanged(object sender, RoutedEventArgs e)
    {
        // Any existing timer is stopped first, so repeated toggling never leaves two timers
        // running.
        _liveTimer?.Stop();
        _liveTimer = null;

        if (LiveToggle.IsChecked != true) return;

        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _liveTimer.Tick += (_, _) => Load(refit: false);
        _liveTimer.Start();
    }

    private void RefreshClick(object? sender, RoutedEventArgs e)
    {
        Load(true);
    }

    private void VerticalToggleChanged(object? sender, RoutedEventArgs e)
    {
        Graph.Vertical = VerticalToggle.IsChecked == true;
        // Fit reads Graph.GraphSize, so it runs only after the orientation is set.
        Fit();
    }

    private void ResetBinsClick(object? sender, RoutedEventArgs e)
    {
        Graph.ResetCollapse();
        Fit();
    }

    // --- Zoom -----------------------------------------------------------

    private void ApplyZoom()
    {
        Graph.Zoom = _zoom;
        ZoomText.Text = $"{_zoom * 100.0:0}%";

        UpdateViewport();
    }

    // Tell the graph which part of it is on screen
    private void UpdateViewport()
    {
        // Offset and viewport size are both in the scroller's zoomed content units, which is what
        // Graph receives here.
        Graph.Viewport = new Rect(Scroller.Offset.X, Scroller.Offset.Y,
            Scroller.Viewport.Width, Scroller.Viewport.Height);
    }

    private void ScrollerChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateViewport();
    }

    private void Fit()
    {
        var size = Graph.GraphSize;
        // No graph loaded yet; this also avoids dividing by a zero width.
        if (size.Width <= 0) return;

        var view = Scroller.Bounds.Size;
        if (view.Width <= 1 || view.Height <= 1)
        {
            // Not laid out yet — try again once it is
            Dispatcher.UIThread.Post(Fit, DispatcherPriority.Loaded);
            return;
        }

        // Example: view 800×600, graph 1600×900 gives min(0.5, 0.667) = 0.5; a 400×300 graph gives
        // 2.0, clamped to 1.0 so small graphs keep their actual size.
        _zoom = Math.Clamp(Math.Min(view.Width / size.Width, view.Height / size.Height), 0.05, 1.0);
        ApplyZoom();
    }

    private void Zoom(double factor)
    {
        // 1.25 and 0.8 are reciprocals, so one zoom in followed by one zoom out returns to the
        // same scale unless a clamp was hit.
        _zoom = Math.Clamp(_zoom * factor, 0.05, 8.0);
        ApplyZoom();
    }

    private void ZoomInClick(object? sender, RoutedEventArgs e)
    {
        Zoom(1.25);
    }

    private void ZoomOutClick(object? sender, RoutedEventArgs e)
    {
        Zoom(0.8);
    }

    private void FitClick(object? sender, RoutedEventArgs e)
    {
        Fit();
    }

    private void ActualSizeClick(object? sender, RoutedEventArgs e)
    {
        ActualSize();
    }

    private void ActualSize()
    {
        _zoom = 1.0;
        ApplyZoom();
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Ctrl wins when both modifiers are held; a plain wheel is left unhandled, so the
        // ScrollViewer scrolls vertically.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var at = e.GetPosition(Scroller);
            // Only the sign of Delta.Y is used: each event is one 15% step.
            ZoomAt(at, e.Delta.Y > 0 ? 1.15 : 1.0 / 1.15);
            e.Handled = true;
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Plain wheel scrolls vertically; Shift+wheel moves sideways
            Scroller.Offset = Scroller.Offset.WithX(Scroller.Offset.X - e.Delta.Y * 60);
            UpdateViewport();
            e.Handled = true;
        }
    }

    private void ZoomAt(Point pointerInViewport, double factor)
    {
        var before = _zoom;
        _zoom = Math.Clamp(_zoom * factor, 0.05, 8.0);
        // At a clamp limit the zoom is unchanged, so the offset is left alone.
        if (Math.Abs(_zoom - before) < 0.0001) return;

        // Keep the graph point under the cursor from moving
        var graphX = (Scroller.Offset.X + pointerInViewport.X) / before;
        var graphY = (Scroller.Offset.Y + pointerInViewport.Y) / before;

        ApplyZoom();

        // Math.Max keeps the offset from going negative near the top-left edge.
        Scroller.Offset = new Vector(
            Math.Max(0, graphX * _zoom - pointerInViewport.X),
            Math.Max(0, graphY * _zoom - pointerInViewport.Y));
        UpdateViewport();
    }

    // Middle-drag auto-scroll
    //
    // The further the cursor sits from where the drag began, the faster the
    // view pans.
    private const double DeadZone = 12;
    /// <summary>
    /// Fraction of the pointer's distance from the origin added to the offset each 16 ms tick; 100
    /// units away moves 12 per tick, about 750 per second.
    /// </summary>
    private const double Speed = 0.12;

    private Point _autoScrollOrigin;
    /// <summary>
    /// GraphPointerMoved updates this whether or not a pan is active, so each tick uses the latest
    /// pointer position.
    /// </summary>
    private Point _pointerInScroller;
    private DispatcherTimer? _autoScrollTimer;

    private void StartAutoScroll(Point origin)
    {
        _autoScrollOrigin = origin;
        _pointerInScroller = origin;
        Graph.Cursor = new Cursor(StandardCursorType.SizeAll);

        _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _autoScrollTimer.Tick += (_, _) =>
        {
            var offset = _pointerInScroller - _autoScrollOrigin;
            // Once either axis leaves the dead zone, both components are applied, including the
            // smaller one.
            if (Math.Abs(offset.X) < DeadZone && Math.Abs(offset.Y) < DeadZone) return;

            Scroller.Offset = new Vector(
                Scroller.Offset.X + offset.X * Speed,
                Scroller.Offset.Y + offset.Y * Speed);
            UpdateViewport();
        };
        _autoScrollTimer.Start();
    }

    private void StopAutoScroll()
    {
        _autoScrollTimer?.Stop();
        _autoScrollTimer = null;
        Graph.Cursor = Cursor.Default;
    }

    private void GraphPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The press that ends auto-scroll is consumed, so it does not also start a pan or a
        // double-click action.
        if (_autoScrollTimer != null)
        {
            // Any click ends auto-scroll
            StopAutoScroll();
            e.Handled = true;
            return;
        }

        if (e.GetCurrentPoint(Scroller).Properties.IsMiddleButtonPressed)
        {
            StartAutoScroll(e.GetPosition(Scroller));
            e.Handled = true;
            return;
        }

        if (e.ClickCount == 2)
        {
            // Checked before the drag so a double-click on a bin opens it instead of
            // starting a pan
            Graph.ToggleBinAt(e.GetPosition(Graph));
            e.Handled = true;
            return;
        }

        _panning = true;
        _panOrigin = e.GetPosition(Scroller);
        _panOffsetAtStart = Scroller.Offset;
        // Capture keeps moves and the release coming to Graph even when the pointer leaves it
        // mid-drag.
        e.Pointer.Capture(Graph);
    }

    private void GraphPointerMoved(object? sender, PointerEventArgs e)
    {
        _pointerInScroller = e.GetPosition(Scroller);

        if (!_panning)
        {
            var tip = Graph.HitTestLabel(e.GetPosition(Graph));
            if (tip != null) ToolTip.SetTip(Graph, tip);
            return;
        }

        var delta = e.GetPosition(Scroller) - _panOrigin;
        // Subtracting the delta makes the content follow the pointer: dragging right lowers the
        // offset.
        Scroller.Offset = _panOffsetAtStart - delta;
        UpdateViewport();
    }

    private void GraphPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releasing the middle button does not end auto-scroll; it continues until the next press.
        _panning = false;
        e.Pointer.Capture(null);
    }

    // --- Export ---------------------------------------------------------

    private async void SaveSvgClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save pipeline graph",
                SuggestedFileName = $"pipeline-{DateTime.Now:yyyyMMdd-HHmmss}.svg",
                DefaultExtension = "svg"
            });
            // A null result means the picker was cancelled.
            if (file == null) return;

            // WriteSvg logs its own failures, so this catch covers the picker.
            WriteSvg(file.Path.LocalPath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save the pipeline graph");
        }
    }

    private async void OpenExternallyClick(object? sender, RoutedEventArgs e)
    {
        var svgPath = Path.Combine(EnvHelper.GetTempPath(), "gst-graph.svg");
        WriteSvg(svgPath);
        // WriteSvg logs rather than throws, so checking for the file decides whether to launch.
        if (File.Exists(svgPath))
            await Launcher.LaunchFileInfoAsync(new FileInfo(svgPath));
    }

    private void WriteSvg(string path)
    {
        try
        {
            var dot = _getDot();
            if (string.IsNullOrWhiteSpace(dot)) return;

            // SVG is vector, so the copy stays sharp at whatever zoom it is opened at
            var graph = Rubjerg.Graphviz.RootGraph.FromDotString(dot);
            try
            {
                graph.ToSvgFile(path, "dot");
            }
            finally
            {
                // In finally so the native graph is released even when rendering throws.
                graph.Close();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to write the pipeline graph as SVG");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Both timers are stopped so no tick touches this window's controls after it closes.
        StopAutoScroll();
        _liveTimer?.Stop();
        _liveTimer = null;
    }
}
