/*
 * Converts ONVIF Media1 video encoder configurations and options into Media2-shaped objects, and
 * converts an edited Media2 configuration back into Media1 form. The options overload splits the
 * single Media1 options object into one entry per codec block present, JPEG first and then H264.
 * ToMedia1 needs the original Media1 configuration: it takes token, name, multicast, session
 * timeout, extra elements and MPEG4 settings from it, and takes codec, resolution, quality and
 * rate control from the edited object.
 */
using SharpOnvifCommon.Onvif;

namespace RalteRex.Gui.Onvif;

internal static class OnvifMedia1Adapter
{
    public static VideoEncoder2Configuration ToMedia2(VideoEncoderConfiguration c)
    {
        var result = new VideoEncoder2Configuration
        {
            token = c.token,
            Name = c.Name,
            UseCount = c.UseCount,
            Multicast = c.Multicast,
            Encoding = c.Encoding.ToString(),
            Resolution = c.Resolution is null
                ? null
                : new VideoResolution2 { Width = c.Resolution.Width, Height = c.Resolution.Height },
            RateControl = c.RateControl is null
                ? null
                : new VideoRateControl2
                {
                    FrameRateLimit = c.RateControl.FrameRateLimit,
                    BitrateLimit = c.RateControl.BitrateLimit
                },
            Quality = c.Quality,
            GovLength = c.H264?.GovLength ?? 0,
            GovLengthSpecified = c.Encoding == VideoEncoding.H264 && c.H264 is not null,
            Profile = c.Encoding == VideoEncoding.H264 ? c.H264?.H264Profile.ToString() : null,
            GuaranteedFrameRate = c.GuaranteedFrameRate,
            GuaranteedFrameRateSpecified = c.GuaranteedFrameRateSpecified
        };

        return result;
    }

    public static IReadOnlyList<VideoEncoder2ConfigurationOptions> ToMedia2(VideoEncoderConfigurationOptions options)
    {
        if (options is null)
        {
            return [];
        }

        // Media1 has one quality range for all codecs, so every codec entry shares this same
        // object.
        var quality = options.QualityRange is null
            ? null
            : new FloatRange { Min = options.QualityRange.Min, Max = options.QualityRange.Max };
        var result = new List<VideoEncoder2ConfigurationOptions>();
        if (options.JPEG is not null)
        {
            result.Add(new VideoEncoder2ConfigurationOptions
            {
                Encoding = "JPEG",
                QualityRange = quality,
                ResolutionsAvailable = ToResolutions(options.JPEG.ResolutionsAvailable),
                FrameRatesSupported = ToFrameRates(options.JPEG.FrameRateRange),
                BitrateRange = options.Extension?.JPEG?.BitrateRange
            });
        }

        if (options.H264 is not null)
        {
            var gov = options.H264.GovLengthRange;
            // GovLengthRange becomes a two-element array of min and max.
            result.Add(new VideoEncoder2ConfigurationOptions
            {
                Encoding = "H264",
                QualityRange = quality,
                ResolutionsAvailable = ToResolutions(options.H264.ResolutionsAvailable),
                FrameRatesSupported = ToFrameRates(options.H264.FrameRateRange),
                BitrateRange = options.Extension?.H264?.BitrateRange,
                GovLengthRange = gov is null ? null : [gov.Min, gov.Max],
                ProfilesSupported = options.H264.H264ProfilesSupported?
                    .Select(p => p.ToString()).ToArray()
            });
        }
        return result;
    }

    public static VideoEncoderConfiguration ToMedia1(VideoEncoder2Configuration edited, VideoEncoderConfiguration original)
    {
        // The codec name is parsed ignoring case. Any name that is not a VideoEncoding member
        // throws instead of falling back to the original codec.
        if (!Enum.TryParse<VideoEncoding>(edited.Encoding, ignoreCase: true, out var encoding))
        {
            throw new InvalidOperationException($"The camera's ONVIF Media1 service cannot select codec '{edited.Encoding}'.");
        }
        // edited.Resolution and edited.RateControl are read without null checks, so both must be
        // set. The frame rate is rounded to an int, so 29.97 becomes 30. EncodingInterval keeps
        // the original value, or 1 if there is none.
        var result = new VideoEncoderConfiguration
        {
            token = original.token,
            Name = original.Name,
            UseCount = original.UseCount,
            Multicast = original.Multicast,
            SessionTimeout = original.SessionTimeout,
            Any = original.Any,
            GuaranteedFrameRate = original.GuaranteedFrameRate,
            GuaranteedFrameRateSpecified = original.GuaranteedFrameRateSpecified,
            MPEG4 = original.MPEG4,
            Encoding = encoding,
            Resolution = new VideoResolution
            {
                Width = edited.Resolution.Width,
                Height = edited.Resolution.Height
            },
            Quality = edited.Quality,
            RateControl = new VideoRateControl
            {
                FrameRateLimit = (int)Math.Round(edited.RateControl.FrameRateLimit),
                BitrateLimit = edited.RateControl.BitrateLimit,
                EncodingInterval = original.RateControl?.EncodingInterval ?? 1
            },
            H264 = original.H264
        };
        // For H264, GovLength comes from the edited object only when it is marked specified,
        // otherwise from the original, otherwise 50. A profile that fails to parse falls back to
        // the original's, then Main. For other codecs, the original H264 block is kept unchanged.
        if (encoding == VideoEncoding.H264)
        {
            result.H264 = new H264Configuration
            {
                GovLength = edited.GovLengthSpecified ? edited.GovLength : original.H264?.GovLength ?? 50,
                H264Profile = Enum.TryParse<H264Profile>(edited.Profile, ignoreCase: true, out var profile)
                    ? profile
                    : original.H264?.H264Profile ?? H264Profile.Main
            };
        }
        return result;
    }

    private static VideoResolution2[] ToResolutions(VideoResolution[] resolutions)
    {
        // A null array gives an empty array.
        VideoResolution2[] result = resolutions?
            .Select(r => new VideoResolution2 { Width = r.Width, Height = r.Height })
            .ToArray();
        return result ?? [];
    }

    private static float[] ToFrameRates(IntRange range)
    {
        // A null, inverted or non-positive range gives no frame rates.
        if (range is null || range.Max < range.Min || range.Max <= 0)
        {
            return [];
        }
        // The start is raised to at least 1. For Min 0 and Max 30, this gives 1 through 30, which
        // is 30 entries.
        var start = Math.Max(1, range.Min);
        return Enumerable.Range(start, range.Max - start + 1).Select(r => (float)r).ToArray();
    }
}
