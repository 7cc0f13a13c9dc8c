// Plain stand-in for Silk.NET.DXGI (Windows-only): the DXGI types RalteRex.VideoControl names;
// calls with an HRESULT return DXGI_ERROR_UNSUPPORTED.
using System.Runtime.CompilerServices;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;

namespace Silk.NET.DXGI;

public unsafe struct IDXGIDevice : IComVtbl<IDXGIDevice>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct IDXGIAdapter : IComVtbl<IDXGIAdapter>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct IDXGIResource : IComVtbl<IDXGIResource>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct IDXGIKeyedMutex : IComVtbl<IDXGIKeyedMutex>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public static unsafe class DxgiVtblExtensions
{
    /// <summary>
    /// Each method returns DXGI_ERROR_UNSUPPORTED without writing its out argument; Silk.NET calls
    /// the COM object and returns its HRESULT.
    /// </summary>
    public static int GetAdapter(this ComPtr<IDXGIDevice> thisVtbl, ref ComPtr<IDXGIAdapter> pAdapter) => StandIn.Unsupported;

    public static int GetDesc(this ComPtr<IDXGIAdapter> thisVtbl, AdapterDesc* pDesc) => StandIn.Unsupported;

    public static int GetSharedHandle(this ComPtr<IDXGIResource> thisVtbl, void** pSharedHandle) => StandIn.Unsupported;

    public static int AcquireSync(this ComPtr<IDXGIKeyedMutex> thisVtbl, ulong key, uint dwMilliseconds) => StandIn.Unsupported;

    public static int ReleaseSync(this ComPtr<IDXGIKeyedMutex> thisVtbl, ulong key) => StandIn.Unsupported;
}

/// <summary>
/// Holds only Description; Silk.NET's AdapterDesc has more fields after it.
/// </summary>
public unsafe struct AdapterDesc
{
    public fixed char Description[128];
}

public struct Rational
{
    public uint Numerator;
    public uint Denominator;

    public Rational(uint numerator, uint denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }
}

public struct SampleDesc
{
    public uint Count;
    public uint Quality;

    public SampleDesc(uint count, uint quality)
    {
        Count = count;
        Quality = quality;
    }
}

public enum Format
{
    FormatB8G8R8A8Unorm = 87,
}
