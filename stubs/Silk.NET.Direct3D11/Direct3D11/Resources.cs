// Plain stand-in for Silk.NET.Direct3D11's resource, texture and render target view types
// (Windows-only): structs and enums as called; every call fails.
using System.Runtime.CompilerServices;
using Silk.NET.Core.Native;
using Silk.NET.DXGI;

namespace Silk.NET.Direct3D11;

public unsafe struct ID3D11Resource : IComVtbl<ID3D11Resource>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11Texture2D : IComVtbl<ID3D11Texture2D>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11RenderTargetView : IComVtbl<ID3D11RenderTargetView>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public static class ID3D11Texture2DVtblExtensions
{
    /// <summary>
    /// QueryInterface and GetDevice throw PlatformNotSupportedException here; Silk.NET calls
    /// through the texture's vtable.
    /// </summary>
    public static ComPtr<TI> QueryInterface<TI>(this ComPtr<ID3D11Texture2D> thisVtbl) where TI : unmanaged, IComVtbl<TI> =>
        throw StandIn.Fail();

    public static void GetDevice(this ComPtr<ID3D11Texture2D> thisVtbl, ref ComPtr<ID3D11Device> ppDevice) => throw StandIn.Fail();
}

public struct Texture2DDesc
{
    public uint Width;
    public uint Height;
    public uint MipLevels;
    public uint ArraySize;
    public Format Format;
    public SampleDesc SampleDesc;
    public Usage Usage;
    public uint BindFlags;
    public uint CPUAccessFlags;
    public uint MiscFlags;
}

/// <summary>
/// Only Default is declared; Silk.NET's Usage also has Immutable, Dynamic and Staging.
/// </summary>
public enum Usage
{
    Default = 0,
}

[Flags]
public enum BindFlag : uint
{
    ShaderResource = 0x8,
    RenderTarget = 0x20,
}

[Flags]
public enum ResourceMiscFlag : uint
{
    SharedKeyedmutex = 0x100,
}
