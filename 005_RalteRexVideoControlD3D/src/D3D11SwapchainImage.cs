namespace RalteRex.VideoControl.D3D;

using Avalonia;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;
using Silk.NET.DXGI;
using System;
using System.Threading.Tasks;

/// <summary>
/// One render target of the swapchain: a BGRA texture on the shared device that the compositor opens
/// through its global shared handle. A keyed mutex hands it over - key 0 while we draw, key 1 while
/// the compositor reads.
/// </summary>
internal sealed class D3D11SwapchainImage : ISwapchainImage
{
    private readonly ICompositionGpuInterop _interop;
    private readonly CompositionDrawingSurface _target;
    private readonly PlatformGraphicsExternalImageProperties _properties;
    private readonly IntPtr _sharedHandle;
    private readonly ComPtr<IDXGIKeyedMutex> _mutex;
    private ICompositionImportedGpuImage? _imported;

    public unsafe D3D11SwapchainImage(ComPtr<ID3D11Device> device, PixelSize size, ICompositionGpuInterop interop,
        CompositionDrawingSurface target)
    {
        Size = size;
        _interop = interop;
        _target = target;

        var desc = new Texture2DDesc
        {
            Width = (uint)size.Width,
            Height = (uint)size.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.FormatB8G8R8A8Unorm,
            SampleDesc = new SampleDesc(1, 0),
            Usage = Usage.Default,
            // The video processor output view needs a render target.
            BindFlags = (uint)(BindFlag.RenderTarget | BindFlag.ShaderResource),
            MiscFlags = (uint)ResourceMiscFlag.SharedKeyedmutex,
        };
        ComPtr<ID3D11Texture2D> texture = default;
        SilkMarshal.ThrowHResult(device.CreateTexture2D(&desc, null, texture.GetAddressOf()));
        Texture = texture;

        _mutex = Texture.QueryInterface<IDXGIKeyedMutex>();
        using (var resource = Texture.QueryInterface<IDXGIResource>())
        {
            void* handle = null;
            SilkMarshal.ThrowHResult(resource.GetSharedHandle(&handle));
            _sharedHandle = (IntPtr)handle;
        }

        ComPtr<ID3D11RenderTargetView> view = default;
        using (var textureResource = Texture.QueryInterface<ID3D11Resource>())
        {
            SilkMarshal.ThrowHResult(device.CreateRenderTargetView(textureResource, null, view.GetAddressOf()));
        }
        RenderTargetView = view;

        _properties = new PlatformGraphicsExternalImageProperties
        {
            Width = size.Width,
            Height = size.Height,
            Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
        };
    }

    public PixelSize Size { get; }

    public Task? LastPresent { get; private set; }

    public ComPtr<ID3D11RenderTargetView> RenderTargetView { get; }

    public ComPtr<ID3D11Texture2D> Texture { get; }

    public void BeginDraw()
    {
        SilkMarshal.ThrowHResult(_mutex.AcquireSync(0, uint.MaxValue));
    }

    public void Present()
    {
        SilkMarshal.ThrowHResult(_mutex.ReleaseSync(1));
        // Imported once, on the first present, and reused for every later one.
        _imported ??= _interop.ImportImage(
            new PlatformHandle(_sharedHandle, KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureGlobalSharedHandle),
            _properties);
        LastPresent = _target.UpdateWithKeyedMutexAsync(_imported, 1, 0);
    }

    public async ValueTask DisposeAsync()
    {
        // The compositor may still be reading the texture; a failed present is of no concern here.
        if (LastPresent != null)
        {
            try { await LastPresent; } catch { }
        }
        if (_imported != null)
        {
            await _imported.DisposeAsync();
        }
        RenderTargetView.Dispose();
        _mutex.Dispose();
        Texture.Dispose();
    }
}
