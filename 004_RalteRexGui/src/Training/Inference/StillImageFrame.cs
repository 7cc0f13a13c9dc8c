using System;
using System.Runtime.InteropServices;
using RalteRex.Common.Models;
using SkiaSharp;

namespace RalteRex.Gui.Training.Inference;

/// <summary>
/// <see cref="IVideoFrame"/> backed by a decoded dataset image, so the ONNX model can
/// be run against a stored photo the same way it runs against a live camera frame.
/// The bitmap is decoded and converted to the same RGBA layout a camera frame uses,
/// once, and kept in memory for as long as the caller needs it.
/// </summary>
internal sealed partial class StillImageFrame : IVideoFrame
{
    /// <summary>
    /// Takes ownership of the buffer without copying; it must hold width * height * 4 bytes of
    /// tightly packed RGBA.
    /// </summary>
    public StillImageFrame(byte[] rgba, int width, int height)
    {
        _rgba = rgba;
        Size = new System.Drawing.Size(width, height);
    }

    public static StillImageFrame Load(string path)
    {
        // Decode returns null for unreadable or non-image files; callers then get null despite the
        // non-nullable return type.
        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null)
            return null!;

        // The model expects plain RGBA, stuff like indexed PNGs would break it.
        using var converted = bitmap.ColorType == SKColorType.Rgba8888
            ? bitmap.Copy()
            : bitmap.Copy(SKColorType.Rgba8888);

        // Tightly packed size, e.g. 640x480 gives 640 * 480 * 4 = 1,228,800 bytes.
        var length = converted.Width * converted.Height * 4;
        var rgba = new byte[length];
        var source = converted.GetPixels();
        // Copied row by row because RowBytes may include padding past Width * 4; a single block
        // copy would shear the image.
        for (var y = 0; y < converted.Height; y++)
            Marshal.Copy(source + y * converted.RowBytes, rgba, y * converted.Width * 4, converted.Width * 4);

        return new StillImageFrame(rgba, converted.Width, converted.Height);
    }

    public DateTime? Timestamp => null;
    public TimeSpan? StreamPosition => null;
    public bool IsPreroll => false;
    /// <summary>
    /// A stored photo belongs to no camera, so it reports the empty id.
    /// </summary>
    public Guid CameraId => Guid.Empty;
    public int ElementSize => 4;
    public string Format => "RGBA";
    public double? Fps => null;

    public bool ExtractFrame(IntPtr data, int length)
    {
        // Copies at most the shorter of the two lengths, so a smaller destination gets a truncated
        // frame rather than an overrun.
        Marshal.Copy(_rgba, 0, data, Math.Min(length, _rgba.Length));
        return true;
    }

    /// <summary>
    /// Nothing to release: the pixel data lives in a managed array.
    /// </summary>
    public void Dispose()
    {
    }
}
