using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using NLog;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;
using RalteRex.Common.Models;
using RalteRex.Gstreamer;

namespace RalteRex.VideoControl.D3D;

/// <summary>
/// Shows one camera's frames. The streaming thread parks the latest frame, and the UI composition
/// pass draws it into a pooled D3D11 texture sized to the tile in device pixels.
/// </summary>
public class D3D11VideoControl : Control, IVideoView
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>How long a new tile size must stand unchanged before it is allocated - see UpdateFrame.</summary>
    private static readonly TimeSpan TileSizeSettleDelay = TimeSpan.FromMilliseconds(200);

    private CompositionSurfaceVisual? _visual;
    protected CompositionDrawingSurface? _surface { get; private set; }
    private Compositor? _compositor;
    private bool _updateQueued = false;

    private bool _initialized;
    private bool _videoBranchActive;

    private D3D11Swapchain? _swapchain;

    D3D11SharedDevice? _d3dDevice;
    ILiveCameraModel? _liveCameraModel;
    D3D11VideoInteropRenderer? _videoRenderer;
    TopLevel? _topLevel;
    IVideoControlSource? _videoSource;
    IVideoBranch _videoBranch;

    /// <summary>
    /// _appliedTileSize is the size drawn at. The pending fields track a candidate size and when it
    /// first appeared. DateTime.MinValue makes the first candidate count as already settled.
    /// </summary>
    PixelSize _appliedTileSize;
    PixelSize _pendingTileSize;
    DateTime _pendingTileSizeSince = DateTime.MinValue;

    // the most recently decoded frame, shared between the streaming thread (writer) and the UI thread
    // blit, so it must be locked.
    private readonly object _frameLock = new();
    private GstreamerFrame? _latestFrame;

    /// <summary>
    /// Sizes last written to the Debug log, so that line appears only when one of them changes.
    /// </summary>
    private System.Drawing.Size _loggedSourceSize;
    private PixelSize _loggedTileSize;

    public D3D11VideoControl(D3D11SharedDevice d3D11SharedDevice, ILiveCameraModel liveCameraModel, IVideoControlSource videoControlSource)
    {
        _d3dDevice = d3D11SharedDevice;
        _liveCameraModel = liveCameraModel;
        _videoSource = videoControlSource;

        // Subscribes before the control is attached. DrawSample drops frames until _initialized is
        // set.
        EnsureVideoBranch(out _videoBranch);
    }

    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Does nothing while the branch is still active. A detach clears _videoBranchActive, so
        // reattaching requests a new branch.
        EnsureVideoBranch(out _videoBranch);

        _topLevel = TopLevel.GetTopLevel(this)
                    ?? throw new InvalidOperationException("Control must be attached to a TopLevel");
        (_initialized, _) = await Initialize();
    }

    public void SetSource(ILiveCameraModel source)
    {
        if (_liveCameraModel == source)
        {
            return;
        }

        if (_videoBranchActive)
        {
            _videoBranch.FrameReceived -= VideoSourceOnNewSample;
        }
        _liveCameraModel = source;
        // Cleared so that EnsureVideoBranch requests a branch from the new model instead of
        // returning the old one.
        _videoBranchActive = false;
        EnsureVideoBranch(out _videoBranch);
    }

    private void EnsureVideoBranch(out IVideoBranch branch)
    {
        if (_videoBranchActive)
        {
            branch = _videoBranch;
            return;
        }

        _videoBranchActive = true;
        branch = _liveCameraModel.RequestVideoBranch(System.Drawing.Size.Empty, "NV12", false,
            "memory:D3D11Memory",
            "video-render", false);
        branch.FrameReceived += VideoSourceOnNewSample;
        // If we already have a last sample, draw it immediately
        using (var sample = _videoBranch.GetLastSample())
        {
            if (sample != null)
            {
                DrawSample(sample);
            }
        }
    }

    protected override async void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Stops DrawSample and QueueNextFrame before anything is torn down.
        _initialized = false;

        _videoBranchActive = false;

        var videoSourceToDispose = _videoBranch;
        var swapchainToDispose = _swapchain;
        var rendererToDispose = _videoRenderer;
        var surfaceToDispose = _surface;

        // Fields are cleared before the first await, so a composition pass that runs meanwhile
        // finds no swapchain or renderer and returns.
        _swapchain = null;
        _videoRenderer = null;
        _videoSource = null;
        _surface = null;
        _visual = null;
        _compositor = null;

        if (swapchainToDispose != null)
        {
            await swapchainToDispose.DisposeAsync();
        }
        if (videoSourceToDispose != null)
        {
            await videoSourceToDispose.DisposeAsync();
            videoSourceToDispose.FrameReceived -= VideoSourceOnNewSample;
        }

        rendererToDispose?.Dispose();
        GstreamerFrame? latestFrame;
        // Taken under the lock and disposed outside it, the same pattern DrawSample uses.
        lock (_frameLock)
        {
            latestFrame = _latestFrame;
            _latestFrame = null;
        }
        latestFrame?.Dispose();
        surfaceToDispose?.Dispose();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
    }

    protected async Task<(bool success, string graphicsDesc)> Initialize()
    {
        try
        {
            var visual = ElementComposition.GetElementVisual(this);
            _compositor = visual!.Compositor;
            _surface = _compositor.CreateDrawingSurface();

            _visual = _compositor.CreateSurfaceVisual();
            // The initial size is in DIPs. UpdateFrame snaps it to device pixels on each pass.
            _visual.Size = new(Bounds.Width, Bounds.Height);
            _visual.Surface = _surface;

            ElementComposition.SetElementChildVisual(this, _visual);

            // compositor compatibility logic

            ICompositionGpuInterop? interop = await _compositor.TryGetCompositionGpuInterop();

            if (interop is null)
            {
                return (false, "Compositor doesn't support interop for the current backend");
            }

            var (success, graphicsDesc) = InitializeGraphicsResources(_compositor, _surface, interop);

            _initialized = success;

            QueueNextFrame();
            return (success, graphicsDesc);
        }
        catch (Exception ex)
        {
            return (false, $"Failed to initialize: {ex}");
        }
    }

    private void ApplyTileSize(PixelSize size, DateTime now)
    {
        _appliedTileSize = size;
        _pendingTileSize = size;
    }

    /// <summary>
    /// Queues a composition update unless one is already queued, so a decoded frame is drawn on the next
    /// render pass instead of allocating render targets here, on the UI thread. The frame event fires on
    /// the streaming thread, so it cannot do this work there - RequestCompositionUpdate and the D3D11
    /// device are UI-thread operations.
    /// </summary>
    public void QueueNextFrame()
    {
        if (!_initialized || _updateQueued || _compositor is null)
        {
            return;
        }

        _updateQueued = true;
        _compositor?.RequestCompositionUpdate(UpdateFrame);
    }

    private void UpdateFrame()
    {
        // Cleared first, so a frame arriving during this pass queues a further one.
        _updateQueued = false;

        try
        {
            if (!_initialized || _videoRenderer is null || _swapchain is null)
            {
                return;
            }

            if (_visual is not null)
            {
                var scale = _topLevel?.RenderScaling ?? 1.0;

                // Snap the composited tile edges to whole device pixels, so a fractional DIP size doesn't
                // turn one pixel of the draw transform into several partial output pixels.
                var tileWidth = Math.Max(0.0, Math.Round(Bounds.Width * scale) / scale);
                var tileHeight = Math.Max(0.0, Math.Round(Bounds.Height * scale) / scale);

                _visual.Size = new Avalonia.Vector(tileWidth, tileHeight);
                _visual.AnchorPoint = new Avalonia.Vector(0, 0);
                // With the centre at half height, the Y scale of -1 mirrors the image within the
                // tile instead of moving it above the tile's top edge.
                _visual.CenterPoint = new Avalonia.Vector3D(0, (float)(tileHeight / 2.0), 0);
                _visual.Offset = new Avalonia.Vector3D(0, 0, 0);
                _visual.Scale = new Avalonia.Vector3D(1.0, -1.0, 1.0);
            }

            // With no TopLevel the scale is 0, which gives 0x0, and the pass is skipped.
            var tileSize = PixelSize.FromSize(Bounds.Size, _topLevel?.RenderScaling ?? 0);
            if (tileSize.Width == 0 || tileSize.Height == 0)
            {
                return;
            }

            // Apply a new tile size only once it has stood unchanged for TileSizeSettleDelay, so
            // short-lived sizes during a relayout don't each allocate render targets.
            if (tileSize != _appliedTileSize)
            {
                var now = DateTime.UtcNow;
                // The first real size is applied at once, without waiting.
                if (_appliedTileSize.Width == 0 || _appliedTileSize.Height == 0)
                {
                    ApplyTileSize(tileSize, now);
                }
                else if (tileSize != _pendingTileSize)
                {
                    // A new candidate is applied immediately if the previous candidate is older
                    // than the delay. Sizes arriving every 50 ms during a drag only become
                    // pending; the first one after a 200 ms pause is applied straight away.
                    var settled = now - _pendingTileSizeSince > TileSizeSettleDelay;
                    _pendingTileSize = tileSize;
                    _pendingTileSizeSince = now;
                    if (settled)
                    {
                        ApplyTileSize(tileSize, now);
                    }
                }
                else if (now - _pendingTileSizeSince > TileSizeSettleDelay)
                {
                    ApplyTileSize(tileSize, now);
                }
            }
            else if (tileSize != _pendingTileSize)
            {
                _pendingTileSize = tileSize;
                _pendingTileSizeSince = DateTime.UtcNow;
            }

            var physicalSize = _appliedTileSize; // read once, so every use in this pass agrees

            if (physicalSize.Width <= 0 || physicalSize.Height <= 0)
            {
                return;
            }

            var blitStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // The frame can be disposed by the decode thread while this runs - take a (short) lock and hold
            // it through the blit, so "disposed while in use" can't happen. BlitTiming.Record times this.
            lock (_frameLock)
            {
                // Held through the whole blit. DrawSample on the streaming thread blocks on this
                // lock meanwhile, and that wait is part of the frameLock time.
                var frame = _latestFrame;
                if (frame is null)
                {
                    return;
                }
                var locked = System.Diagnostics.Stopwatch.GetTimestamp();

                if (frame.Size != _loggedSourceSize || physicalSize != _loggedTileSize)
                {
                    _loggedSourceSize = frame.Size;
                    _loggedTileSize = physicalSize;
                    _logger.Debug("({0}) Video blit: source {1}x{2} -> tile {3}x{4} (bounds {5:0.#}x{6:0.#} @ scaling {7})",
                        _liveCameraModel.CameraName, frame.Size.Width, frame.Size.Height, physicalSize.Width, physicalSize.Height,
                        Bounds.Width, Bounds.Height, _topLevel?.RenderScaling ?? 0);
                }
                long beginDraw, render;
                // Leaving the using block presents the image, so present - render measures
                // Present.
                using (_swapchain.BeginDraw(physicalSize, out var rtv, out var texture))
                {
                    beginDraw = System.Diagnostics.Stopwatch.GetTimestamp();
                    _videoRenderer.RenderFrame(frame, texture, physicalSize.Width, physicalSize.Height);
                    render = System.Diagnostics.Stopwatch.GetTimestamp();
                }

                var present = System.Diagnostics.Stopwatch.GetTimestamp();

                // LastLockWaitTicks and LastLockedTicks come from this RenderFrame call and lie
                // within render - beginDraw.
                BlitTiming.Record(_liveCameraModel.CameraName, physicalSize,
                    locked - blitStart, beginDraw - locked, _videoRenderer.LastLockWaitTicks,
                    _videoRenderer.LastLockedTicks, render - beginDraw, present - render,
                    present - blitStart);
            }
        }
        catch (Exception e)
        {
            // A failed pass is only logged. The next frame queues a fresh one.
            _logger.Error(e, "D3D11 composition update failed (skipping frame).");
        }
    }

    protected (bool success, string graphicsDesc) InitializeGraphicsResources(Compositor compositor,
        CompositionDrawingSurface surface, ICompositionGpuInterop interop)
    {
        // The swapchain shares textures with the compositor through global shared handles. Without
        // that handle type, no swapchain or renderer is created and _initialized stays false.
        if (!interop.SupportedImageHandleTypes.Contains("D3D11TextureGlobalSharedHandle"))
        {
            return (false, "DXGI shared handle import is not supported by the current graphics backend");
        }

        _swapchain = new D3D11Swapchain(_d3dDevice!.Device, interop, surface);
        _videoRenderer = new D3D11VideoInteropRenderer(_d3dDevice.Device, _d3dDevice.Context, _d3dDevice.Multithread);

        return (true, $"D3D11 ({_d3dDevice.FeatureLevel}) {_d3dDevice.Description}");
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == BoundsProperty)
        {
            // if our dimensions are being modified go ahead and request a redraw
            QueueNextFrame();
        }

        base.OnPropertyChanged(change);
    }

    // shared private event
    private void VideoSourceOnNewSample(object? sender, GstNewSampleArgs args)
    {
        var sample = args.Sample;
        DrawSample(sample);
    }

    private void DrawSample(IVideoFrame frame)
    {
        // Skipped frames are not claimed, so their ShouldDispose setting is left untouched.
        if (_videoSource?.IsDrawingSupressed == true || !_initialized)
        {
            return;
        }

        if (frame is not GstreamerFrame gstFrame)
        {
            return;
        }

        // claim the frame (ShouldDispose = false), then park it as the latest frame until the next one
        // replaces it. the swap happens under _frameLock, so the UI thread never sees a disposed frame.
        try
        {
            // From here the control owns the frame until it is replaced or the control is
            // detached.
            frame.ShouldDispose = false;
            GstreamerFrame? previousFrame;
            lock (_frameLock)
            {
                previousFrame = _latestFrame;
                _latestFrame = gstFrame;
            }
            previousFrame?.Dispose();
            // Raised on the streaming thread as soon as the frame is parked, before any draw.
            FrameRendered?.Invoke(this, frame);
            // No drawing here: this runs on the streaming thread, and D3D11 / the compositor are UI-thread
            // objects. Just mark the tile dirty; UpdateFrame draws the latest frame during the next
            // composition pass.
            Dispatcher.UIThread.Post(QueueNextFrame);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Exception occurred while processing D3D11 appsink frame - camera: {0}", _videoSource?.CameraName);
        }
    }

    public event EventHandler<IVideoFrame>? FrameRendered;
}
