// Plain stand-in for Silk.NET.Direct3D11's D3D11 API object and device creation (Windows-only):
// CreateDevice always reports DXGI_ERROR_UNSUPPORTED.
using Silk.NET.Core.Native;
using Silk.NET.DXGI;

namespace Silk.NET.Direct3D11;

public sealed unsafe class D3D11 : IDisposable
{
    public const uint SdkVersion = 7;

    public static D3D11 GetApi() => new();

    /// <summary>
    /// Returns DXGI_ERROR_UNSUPPORTED, leaving ppDevice unset; Silk.NET creates the device.
    /// </summary>
    public int CreateDevice(ComPtr<IDXGIAdapter> pAdapter, D3DDriverType driverType, nint software, uint flags,
        D3DFeatureLevel* pFeatureLevels, uint featureLevels, uint sdkVersion, ref ComPtr<ID3D11Device> ppDevice,
        D3DFeatureLevel* pFeatureLevel, ref ComPtr<ID3D11DeviceContext> ppImmediateContext) => StandIn.Unsupported;

    public void Dispose()
    {
    }
}

[Flags]
public enum CreateDeviceFlag : uint
{
    BgraSupport = 0x20,
    VideoSupport = 0x800,
}
