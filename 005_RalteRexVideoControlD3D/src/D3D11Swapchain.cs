namespace RalteRex.VideoControl.D3D;

using Avalonia;
using Avalonia.Rendering.Composition;
using NLog;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;
using Silk.NET.DXGI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading.Tasks;

/// <summary>
/// A pool of render-target images. One is drawn at a time, and the rest wait in _pendingImages
/// until their Present completes and they can be reused or retired.
/// </summary>
internal class D3D11Swapchain
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly ComPtr<ID3D11Device> _device;
    private readonly ICompositionGpuInterop _compositionGpuInterop;
    private readonly CompositionDrawingSurface _targeSurface;

    private D3D11SwapchainImage? _drawingImage;
    private readonly List<D3D11SwapchainImage> _pendingImages = [];

    public D3D11Swapchain(ComPtr<ID3D11Device> device, ICompositionGpuInterop interop, CompositionDrawingSurface target)
    {
        _device = device;
        _compositionGpuInterop = interop;
        _targeSurface = target;
    }

    public IDisposable BeginDraw(PixelSize size,
        out ComPtr<ID3D11RenderTargetView> view, out ComPtr<ID3D11Texture2D> texture)
    {
        var disp = BeginDrawCore(size, out var img);
        view = img.RenderTargetView;
        texture = img.Texture;
        return disp;
    }

    /// <summary>The composition interop has failed for this image.</summary>
    private static bool IsBroken(D3D11SwapchainImage image) => image.LastPresent?.IsFaulted == true;

    /// <summary>Its last Present has completed, so the composition interop has stopped reading it.</summary>
    private static bool IsReady(D3D11SwapchainImage image) =>
        image.LastPresent is null || image.LastPresent.Status == TaskStatus.RanToCompletion;

    /// <summary>
    /// Sweeps the pending images - retiring broken ones and ready ones of another size - and returns the
    /// newest ready image of the requested size when there are at least two such images, or null otherwise.
    /// </summary>
    private D3D11SwapchainImage? CleanupAndFindNextImage(PixelSize size)
    {
        D3D11SwapchainImage? conforming = null;
        var hasSurplus = false;
        for (var i = _pendingImages.Count - 1; i > -1; i--) // newest first, in case there are >2 conforming images.
        {
            var image = _pendingImages[i];
            var isReady = IsReady(image);
            var fits = image.Size == size;
            // Broken images are retired whatever their size. Images of the wrong size are retired
            // only once ready, because the compositor may still be reading an unfinished one.
            if (IsBroken(image) || (!fits && isReady))
            {
                RetireImage(image);
                _pendingImages.RemoveAt(i);
            }
            if (!fits || !isReady)
            {
                continue;// we don't need this to check for surplus
            }
            if (conforming is null)
            {
                conforming = image;
            }
            else
            {
                hasSurplus = true; // keep the oldest conforming image around until we have "excess"
            }
        }
        // Two ready images of this size: the newer one is reused and the older one kept. Only one:
        // null is returned and a new image is allocated, so at least two rotate.
        return hasSurplus ? conforming : null;
    }

    private void RetireImage(D3D11SwapchainImage image)
    {
        // Dispose off the UI thread.
        _ = Task.Run(async () =>
        {
            try { await image.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { _logger.Warn(ex, "Failed to retire a swapchain image"); }
        });
    }

    protected IDisposable BeginDrawCore(PixelSize size, out D3D11SwapchainImage image)
    {
        var img = CleanupAndFindNextImage(size) ?? new(
            _device, size, _compositionGpuInterop, _targeSurface);
        img.BeginDraw();
        // A freshly allocated image is not in the list, so this Remove does nothing for it.
        _pendingImages.Remove(img); // in use now, so not pending
        _drawingImage = img; // mark as busy, stops us from reusing it
        image = img;
        // Disposing the returned handle presents the image. The finally re-queues it even if
        // Present throws, so a later sweep handles it instead of it being lost.
        return Disposable.Create(() =>
        {
            try
            {
                img.Present();
            }
            finally
            {
                _pendingImages.Add(img);
                _drawingImage = null; // make available
            }
        });
    }

    /// <summary>
    /// Awaits each disposal in turn on the calling thread, unlike RetireImage.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var img = _drawingImage;
        _drawingImage = null;
        if (img is not null)
        {
            await img.DisposeAsync();
        }
        foreach (var image in _pendingImages)
        {
            await image.DisposeAsync();
        }
        _pendingImages.Clear();
    }
}
