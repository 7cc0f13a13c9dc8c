using System.Drawing;

namespace RalteRex.Common.Models;

/// <summary>
/// One decoded video frame handed to renderers, detectors and triggers. The receiver that keeps
/// the frame beyond the event clears ShouldDispose and disposes it itself.
/// </summary>
public interface IVideoFrame : IDisposable
{
    Size Size { get; }

    /// <summary>Wall-clock time of the frame as recorded by the stream, when known.</summary>
    DateTime? Timestamp { get; }

    /// <summary>Position within the stream or recording, when known.</summary>
    TimeSpan? StreamPosition { get; }

    bool IsPreroll { get; }
    Guid CameraId { get; }

    /// <summary>Bytes per pixel of the packed pixel data (4 for RGBA, 3 for RGB).</summary>
    int ElementSize { get; }

    /// <summary>Pixel format name, e.g. "RGBA".</summary>
    string Format { get; }

    double? Fps { get; }

    /// <summary>Whether the sender disposes the frame after the event has run.</summary>
    bool ShouldDispose { get; set; }

    /// <summary>Copies the packed pixels into <paramref name="data"/>, at most <paramref name="length"/> bytes.</summary>
    bool ExtractFrame(IntPtr data, int length);

    /// <summary>Copies the frame into a reusable buffer, sizing it to the frame.</summary>
    bool ExtractFrame(ExtractedFrameData frameData) => frameData.Extract(this);
}
