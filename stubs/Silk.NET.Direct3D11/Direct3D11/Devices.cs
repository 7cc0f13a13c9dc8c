// Plain stand-in for Silk.NET.Direct3D11's device, immediate context and multithread interfaces
// (Windows-only): the COM-like structs carry only their vtable pointer; every call fails.
using System.Runtime.CompilerServices;
using Silk.NET.Core;
using Silk.NET.Core.Native;

namespace Silk.NET.Direct3D11;

public unsafe struct ID3D11Device : IComVtbl<ID3D11Device>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11DeviceContext : IComVtbl<ID3D11DeviceContext>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11Multithread : IComVtbl<ID3D11Multithread>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public static unsafe class ID3D11DeviceVtblExtensions
{
    /// <summary>
    /// Throws PlatformNotSupportedException; Silk.NET queries the COM object for the interface
    /// instead.
    /// </summary>
    public static ComPtr<TI> QueryInterface<TI>(this ComPtr<ID3D11Device> thisVtbl) where TI : unmanaged, IComVtbl<TI> =>
        throw StandIn.Fail();

    /// <summary>
    /// Returns DXGI_ERROR_UNSUPPORTED and writes no texture or view; Silk.NET calls the device.
    /// </summary>
    public static int CreateTexture2D(this ComPtr<ID3D11Device> thisVtbl, Texture2DDesc* pDesc, void* pInitialData,
        ID3D11Texture2D** ppTexture2D) => StandIn.Unsupported;

    public static int CreateRenderTargetView(this ComPtr<ID3D11Device> thisVtbl, ID3D11Resource* pResource, void* pDesc,
        ID3D11RenderTargetView** ppRTView) => StandIn.Unsupported;
}

public static class ID3D11DeviceContextVtblExtensions
{
    public static ComPtr<TI> QueryInterface<TI>(this ComPtr<ID3D11DeviceContext> thisVtbl) where TI : unmanaged, IComVtbl<TI> =>
        throw StandIn.Fail();
}

public static class ID3D11MultithreadVtblExtensions
{
    public static void Enter(this ComPtr<ID3D11Multithread> thisVtbl) => throw StandIn.Fail();

    public static void Leave(this ComPtr<ID3D11Multithread> thisVtbl) => throw StandIn.Fail();

    public static Bool32 SetMultithreadProtected(this ComPtr<ID3D11Multithread> thisVtbl, Bool32 bMTProtect) => throw StandIn.Fail();
}
