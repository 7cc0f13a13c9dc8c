using System.Globalization;

namespace RalteRex.Gstreamer.Devices;

/// <summary>
/// One transport/resolution/rate combination a capture device offers.
///
/// A single camera usually advertises several ways of reaching the same
/// frame sizes, for example uncompressed and MJPEG, so the codec is part of
/// the value rather than implied by the size.
/// </summary>
public sealed record UsbCameraFormat(
    /// <summary>GStreamer media type: video/x-raw, image/jpeg, video/x-h264…</summary>
    string MediaType,
    /// <summary>Raw color format when <see cref="MediaType"/> is video/x-raw; null otherwise.</summary>
    string? RawFormat,
    int Width,
    int Height,
    int FpsNumerator,
    int FpsDenominator)
{
    public const string MediaTypeRaw = "video/x-raw";
    public const string MediaTypeJpeg = "image/jpeg";
    public const string MediaTypeH264 = "video/x-h264";
    public const string MediaTypeH265 = "video/x-h265";

    /// <summary>
    /// Both parts must be positive, so a 0/1 variable-rate fraction counts as having no rate.
    /// </summary>
    public bool HasFrameRate => FpsNumerator > 0 && FpsDenominator > 0;

    /// <summary>
    /// Example: 30000/1001 gives about 29.97.
    /// </summary>
    public double Fps => HasFrameRate ? (double)FpsNumerator / FpsDenominator : 0;

    /// <summary>
    /// Widened to long before multiplying so very large dimensions cannot overflow int.
    /// </summary>
    public long Pixels => (long)Width * Height;

    public bool IsRaw => MediaType == MediaTypeRaw;

    /// <summary>Short readable name of the encoding.</summary>
    public string CodecName => MediaType switch
    {
        MediaTypeJpeg => "MJPEG",
        MediaTypeH264 => "H264",
        MediaTypeH265 => "H265",
        _ when !string.IsNullOrEmpty(RawFormat) => $"Raw {RawFormat}",
        _ => "Raw",
    };

    /// <summary>
    /// Caps string used to pin a pipeline to this exact format.
    /// Constrains <see cref="MediaType"/> with the known format, size and
    /// rate; without these fields GStreamer is free to pick any variation.
    /// </summary>
    public string ToCapsString()
    {
        var caps = MediaType;

        if (IsRaw && !string.IsNullOrEmpty(RawFormat))
        {
            caps += $",format={RawFormat}";
        }

        // A missing size is left out rather than written as zero, which would make caps no real
        // device matches.
        if (Width > 0 && Height > 0)
        {
            caps += $",width={Width},height={Height}";
        }

        if (HasFrameRate)
        {
            caps += $",framerate={FpsNumerator}/{FpsDenominator}";
        }

        return caps;
    }

    /// <summary>
    /// The rate uses the current culture, so this text is for display only and must not be parsed
    /// or used as caps.
    /// </summary>
    public override string ToString()
    {
        var size = Width > 0 && Height > 0 ? $"{Width}x{Height}" : "any size";
        var rate = HasFrameRate
            ? " @ " + Fps.ToString("0.##", CultureInfo.CurrentCulture) + " fps"
            : "";

        return $"{size}{rate} - {CodecName}";
    }
}
