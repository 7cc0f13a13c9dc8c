namespace RalteRex.VideoControl.D3D;

using Avalonia;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;
using Silk.NET.DXGI;

/// <summary>
/// Creates the one D3D11 device that every video control and GStreamer's d3d11 elements share.
/// Controls receive their D3D11SharedDevice through the constructor.
/// </summary>
internal class D3D11SharedDeviceFactory
{
    private static readonly D3DFeatureLevel[] FeatureLevels = [D3DFeatureLevel.Level111, D3DFeatureLevel.Level110];

    /// <summary>
    /// A hardware device with video support (decoders and the video processor), BGRA support (the
    /// composition interop), and multithread protection, because GStreamer's streaming threads use the
    /// same immediate context as the UI-thread blit.
    /// </summary>
    public static unsafe D3D11SharedDevice CreateD3dDevice()
    {
        using var api = D3D11.GetApi();
        ComPtr<ID3D11Device> device = default;
        ComPtr<ID3D11DeviceContext> context = default;
        D3DFeatureLevel featureLevel = default;
        int hr;
        fixed (D3DFeatureLevel* levels = FeatureLevels)
        {
            hr = api.CreateDevice(default, D3DDriverType.Hardware, 0,
                (uint)(CreateDeviceFlag.BgraSupport | CreateDeviceFlag.VideoSupport),
                levels, (uint)FeatureLevels.Length, D3D11.SdkVersion, ref device, &featureLevel, ref context);
        }

        if (HResult.IndicatesFailure(hr))
        {
            throw new PlatformNotSupportedException(
                $"Direct3D 11 is unavailable (device creation failed with 0x{hr:X8}): hardware video rendering " +
                "needs Windows with a D3D11 GPU; use software rendering.");
        }

        var multithread = device.QueryInterface<ID3D11Multithread>();
        multithread.SetMultithreadProtected(true);

        return new D3D11SharedDevice
        {
            Device = device,
            Context = context,
            Multithread = multithread,
            Description = GetAdapterDescription(device),
            FeatureLevel = featureLevel,
        };
    }

    private static unsafe string GetAdapterDescription(ComPtr<ID3D11Device> device)
    {
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        ComPtr<IDXGIAdapter> adapter = default;
        SilkMarshal.ThrowHResult(dxgiDevice.GetAdapter(ref adapter));
        try
        {
            AdapterDesc desc;
            SilkMarshal.ThrowHResult(adapter.GetDesc(&desc));
            return new string(desc.Description);
        }
        finally
        {
            adapter.Dispose();
        }
    }
}
