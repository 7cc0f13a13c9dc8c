// Plain stand-in for Silk.NET.Direct3D11 / Silk.NET.DXGI (Windows-only, not served): no D3D11 here.
// Every call with an HRESULT returns DXGI_ERROR_UNSUPPORTED; every other call throws.
namespace Silk.NET.Direct3D11;

internal static class StandIn
{
    /// <summary>DXGI_ERROR_UNSUPPORTED.</summary>
    public const int Unsupported = unchecked((int)0x887A0004);

    public static PlatformNotSupportedException Fail() =>
        new("Direct3D 11 is Windows-only; this build has no D3D11/DXGI (stand-in).");
}
