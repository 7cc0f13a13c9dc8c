using System.Drawing;
using Gst;
using RalteRex.Common.Models;
using RalteRex.Gstreamer.Helpers;

namespace RalteRex.Gstreamer;

/// <summary>
/// A decoded frame delivered by a video branch: the GStreamer sample, its size, format, rate and
/// times read once from its caps and segment. Disposing the frame releases the sample.
/// </summary>
public sealed class GstreamerFrame : IVideoFrame
{
    public enum YuvMatrix
    {
        Bt601,
        Bt709,
        Bt2020,
    }

    /// <summary>How the frame's YUV values map to colour, from the caps' colorimetry.</summary>
    public readonly record struct ColorInfo(YuvMatrix Matrix, bool FullRange);

    /// <summary>The Direct3D 11 texture a frame in D3D11 memory lives in.</summary>
    public readonly record struct D3D11MemoryInfo(IntPtr ResourceHandle, uint SubresourceIndex, GstD3D11Native.Texture2DDesc TextureDesc);

    private const string D3D11MemoryFeature = "memory:D3D11Memory";

    private readonly Sample _sample;

    public GstreamerFrame(Sample sample, DateTime? timestamp, bool isPreroll = false)
    {
        _sample = sample;
        Timestamp = timestamp;
        IsPreroll = isPreroll;
        Size = GstHelper.GetFrameSize(sample);
        Format = GstHelper.GetFormat(sample);
        Fps = GstHelper.GetFps(sample);
        StreamPosition = GstHelper.GetStreamPosition(sample);
    }

    public Size Size { get; }

    public DateTime? Timestamp { get; }

    public TimeSpan? StreamPosition { get; }

    public bool IsPreroll { get; }

    /// <summary>A pipeline frame does not know its camera, so it reports the empty id.</summary>
    public Guid CameraId => Guid.Empty;

    public int ElementSize => Format switch
    {
        "RGB" or "BGR" => 3,
        "GRAY8" => 1,
        _ => 4,
    };

    public string Format { get; }

    public double? Fps { get; }

    public bool ShouldDispose { get; set; } = true;

    public ColorInfo? GetColorInfo() => GstHelper.GetColorInfo(_sample);

    /// <summary>The texture behind the frame, or null when the frame is not in D3D11 memory.</summary>
    public D3D11MemoryInfo? GetD3D11MemoryInfo()
    {
        using var caps = _sample.Caps;
        if (caps == null || !caps.ToString().Contains(D3D11MemoryFeature))
            return null;

        using var buffer = _sample.Buffer;
        var memory = buffer == null ? IntPtr.Zero : GstNativeMethods.gst_buffer_peek_memory(buffer.Handle, 0);
        if (memory == IntPtr.Zero || !GstD3D11Native.IsD3D11Memory(memory))
            return null;

        GstD3D11Native.GetTextureDesc(memory, out var desc);
        return new D3D11MemoryInfo(GstD3D11Native.GetTextureHandle(memory), GstD3D11Native.GetSubresourceIndex(memory), desc);
    }

    /// <summary>
    /// Copies the pixels row by row into packed rows (GStreamer pads each row to 4 bytes), at most
    /// <paramref name="length"/> bytes.
    /// </summary>
    public unsafe bool ExtractFrame(IntPtr data, int length)
    {
        using var buffer = _sample.Buffer;
        if (buffer == null || Size.IsEmpty || !buffer.Map(out var map, MapFlags.Read))
            return false;

        try
        {
            var row = Size.Width * ElementSize;
            var stride = (row + 3) & ~3;
            if ((ulong)stride * (ulong)(Size.Height - 1) + (ulong)row > map.Size)
                return false;

            for (var y = 0; y < Size.Height && (long)(y + 1) * row <= length; y++)
                System.Buffer.MemoryCopy((byte*)map.DataPtr + (long)y * stride, (byte*)data + (long)y * row, row, row);
            return true;
        }
        finally
        {
            buffer.Unmap(map);
        }
    }

    public void Dispose() => _sample.Dispose();
}
