/*
 * Bundles one D3D11 device with its immediate context, multithread interface, adapter description
 * and feature level; every property is required and init-only, so it is fixed once built.
 */
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;
using Silk.NET.DXGI;

namespace RalteRex.VideoControl.D3D;

public class D3D11SharedDevice
{
    public required ComPtr<ID3D11Device> Device { get; init; }
    public required ComPtr<ID3D11DeviceContext> Context { get; init; }
    public required ComPtr<ID3D11Multithread> Multithread { get; init; }

    public required string Description { get; init; }
    public required D3DFeatureLevel FeatureLevel { get; init; }
}
