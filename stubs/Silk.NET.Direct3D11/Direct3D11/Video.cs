// Plain stand-in for Silk.NET.Direct3D11's video processor interfaces, descriptions and enums
// (Windows-only): calls with an HRESULT return DXGI_ERROR_UNSUPPORTED, the others throw.
using System.Runtime.CompilerServices;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.DXGI;
using Silk.NET.Maths;

namespace Silk.NET.Direct3D11;

public unsafe struct ID3D11VideoDevice : IComVtbl<ID3D11VideoDevice>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11VideoContext : IComVtbl<ID3D11VideoContext>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11VideoProcessorEnumerator : IComVtbl<ID3D11VideoProcessorEnumerator>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11VideoProcessor : IComVtbl<ID3D11VideoProcessor>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11VideoProcessorInputView : IComVtbl<ID3D11VideoProcessorInputView>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public unsafe struct ID3D11VideoProcessorOutputView : IComVtbl<ID3D11VideoProcessorOutputView>
{
    public void** LpVtbl;
    void*** IComVtbl.AsVtblPtr() => (void***)Unsafe.AsPointer(ref this);
}

public static unsafe class ID3D11VideoDeviceVtblExtensions
{
    /// <summary>
    /// Each Create method returns DXGI_ERROR_UNSUPPORTED and leaves its out pointer unset; Silk.NET
    /// calls the video device.
    /// </summary>
    public static int CreateVideoProcessorEnumerator(this ComPtr<ID3D11VideoDevice> thisVtbl, VideoProcessorContentDesc* pDesc,
        ID3D11VideoProcessorEnumerator** ppEnum) => StandIn.Unsupported;

    public static int CreateVideoProcessor(this ComPtr<ID3D11VideoDevice> thisVtbl, ID3D11VideoProcessorEnumerator* pEnum,
        uint rateConversionIndex, ID3D11VideoProcessor** ppVideoProcessor) => StandIn.Unsupported;

    public static int CreateVideoProcessorInputView(this ComPtr<ID3D11VideoDevice> thisVtbl, ID3D11Resource* pResource,
        ID3D11VideoProcessorEnumerator* pEnum, VideoProcessorInputViewDesc* pDesc,
        ID3D11VideoProcessorInputView** ppVPIView) => StandIn.Unsupported;

    public static int CreateVideoProcessorOutputView(this ComPtr<ID3D11VideoDevice> thisVtbl, ID3D11Resource* pResource,
        ID3D11VideoProcessorEnumerator* pEnum, VideoProcessorOutputViewDesc* pDesc,
        ID3D11VideoProcessorOutputView** ppVPOView) => StandIn.Unsupported;
}

public static unsafe class ID3D11VideoContextVtblExtensions
{
    /// <summary>
    /// VideoProcessorBlt returns DXGI_ERROR_UNSUPPORTED and the three setters throw
    /// PlatformNotSupportedException, where Silk.NET calls the video context.
    /// </summary>
    public static int VideoProcessorBlt(this ComPtr<ID3D11VideoContext> thisVtbl, ID3D11VideoProcessor* pVideoProcessor,
        ID3D11VideoProcessorOutputView* pView, uint outputFrame, uint streamCount, VideoProcessorStream* pStreams) =>
        StandIn.Unsupported;

    public static void VideoProcessorSetStreamSourceRect(this ComPtr<ID3D11VideoContext> thisVtbl,
        ID3D11VideoProcessor* pVideoProcessor, uint streamIndex, Bool32 enable, Box2D<int>* pRect) => throw StandIn.Fail();

    public static void VideoProcessorSetStreamColorSpace(this ComPtr<ID3D11VideoContext> thisVtbl,
        ID3D11VideoProcessor* pVideoProcessor, uint streamIndex, VideoProcessorColorSpace* pColorSpace) => throw StandIn.Fail();

    public static void VideoProcessorSetOutputColorSpace(this ComPtr<ID3D11VideoContext> thisVtbl,
        ID3D11VideoProcessor* pVideoProcessor, VideoProcessorColorSpace* pColorSpace) => throw StandIn.Fail();
}

public struct VideoProcessorContentDesc
{
    public VideoFrameFormat InputFrameFormat;
    public Rational InputFrameRate;
    public uint InputWidth;
    public uint InputHeight;
    public Rational OutputFrameRate;
    public uint OutputWidth;
    public uint OutputHeight;
    public VideoUsage Usage;
}

public enum VideoFrameFormat
{
    Progressive = 0,
}

public enum VideoUsage
{
    PlaybackNormal = 0,
}

/// <summary>
/// Keeps the four values as separate properties; Silk.NET packs them into one bitfield uint, so the
/// layout differs.
/// </summary>
public struct VideoProcessorColorSpace
{
    public uint Usage { get; set; }
    public uint RGBRange { get; set; }
    public uint YCbCrMatrix { get; set; }
    public uint NominalRange { get; set; }
}

/// <summary>
/// Has only the first four fields; Silk.NET's struct goes on with past and future frame surfaces.
/// </summary>
public unsafe struct VideoProcessorStream
{
    public Bool32 Enable;
    public uint OutputIndex;
    public uint InputFrameOrField;
    public ID3D11VideoProcessorInputView* PInputSurface;
}

public struct VideoProcessorInputViewDesc
{
    public uint FourCC;
    public VpivDimension ViewDimension;
    public Tex2DVpiv Texture2D;
}

public struct Tex2DVpiv
{
    public uint MipSlice;
    public uint ArraySlice;
}

public enum VpivDimension
{
    Texture2D = 1,
}

public struct VideoProcessorOutputViewDesc
{
    public VpovDimension ViewDimension;
    public Tex2DVpov Texture2D;
}

public struct Tex2DVpov
{
    public uint MipSlice;
}

public enum VpovDimension
{
    Texture2D = 1,
}
