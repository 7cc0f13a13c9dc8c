using System;
using System.Collections.Generic;
using System.Linq;
using RalteRex.Remote.Native;

namespace RalteRex.Remote.WebRtc;

/// <summary>
/// Codec mode selection and GStreamer pipeline descriptions for outgoing video tracks.
/// </summary>
internal static class TrackFormat
{
    /// <summary>
    /// Payloader MTU in bytes for every track, so each RTP packet stays at or below 1200 bytes.
    /// </summary>
    private const int Mtu = 1200;

    /// <summary>
    /// Set when a transcoded track comes up with a hardware element and still produces no picture.
    /// Process-lifetime, deliberately: a second failed start costs a full stall budget again for nothing.
    /// A restart gets a fresh chance.
    /// </summary>
    public static volatile bool HardwareTranscodeFailed;

    /// <summary>
    /// Maximum height of a software-transcoded track.
    /// </summary>
    public const int SoftwareMaxHeight = 720;

    /// <summary>
    /// Which mode a camera/phone codec pairing calls for: original takes H.265 whenever the phone
    /// negotiated it and falls back to transcoding only when it did not; reduced quality always
    /// transcodes to H.264, because downscaling means decoding + encoding regardless of what came in.
    /// </summary>
    public static TrackMode? Choose(string cameraCodec, IReadOnlyCollection<string> phoneCodecs,
        StreamQuality quality = StreamQuality.Original)
    {
        // Only the exact string "H265" counts as H.265, so any other camera codec is treated as
        // H.264. In original quality, H.264 passes through whatever the phone offers, while H.265
        // passes through only if the phone lists "H265". For example, camera "H265" with phone
        // ["H264"] gives H265ToH264. In reduced quality, every camera codec is transcoded.
        TrackMode mode = quality == StreamQuality.Original
            ? (cameraCodec == "H265"
                ? (phoneCodecs.Contains("H265") ? TrackMode.H265 : TrackMode.H265ToH264)
                : TrackMode.H264)
            : (cameraCodec == "H265" ? TrackMode.H265ToH264 : TrackMode.H264ToH264);
        // With the shown branches this always returns a mode and never null.
        return mode;
    }

    /// <summary>
    /// True for the modes that decode and re-encode on this end, false for the pass-through modes.
    /// </summary>
    public static bool IsTranscoded(TrackMode mode) => mode is TrackMode.H265ToH264 or TrackMode.H264ToH264;

    /// <summary>
    /// What feeds frames into a track of this mode: the camera's own codec, H.264 for the H.264 modes
    /// and H.265 for the rest.
    /// </summary>
    public static string InputMedia(TrackMode mode) => mode switch
    {
        TrackMode.H264 or TrackMode.H264ToH264 => "video/x-h264",
        _ => "video/x-h265",
    };

    /// <summary>
    /// The gst-launch pipeline for one track, from the appsrc (name=src) to the RTP capsfilter (name=rtp).
    /// </summary>
    public static string Pipeline(TrackMode mode, int pt, bool hardware) => mode switch
    {
        TrackMode.H264 => $"appsrc name=src is-live=true format=time do-timestamp=false " +
            $"block=false max-time=10000000000 max-bytes=0 max-buffers=0 leaky-type=downstream ! " +
            $"clocksync name=pace sync=true ! " +
            $"h264parse config-interval=-1 ! video/x-h264,stream-format=byte-stream,alignment=au ! " +
            $"rtph264pay name=pay config-interval=-1 pt={pt} mtu={Mtu} aggregate-mode=zero-latency ! " +
            $"capsfilter name=rtp caps=application/x-rtp,media=video,encoding-name=H264,payload={pt},clock-rate=90000",

        TrackMode.H265 =>
            $"appsrc name=src is-live=true format=time do-timestamp=false " +
            $"block=false max-time=10000000000 max-bytes=0 max-buffers=0 leaky-type=downstream ! " +
            $"clocksync name=pace sync=true ! " +
            $"h265parse config-interval=-1 ! video/x-h265,stream-format=byte-stream,alignment=au ! " +
            $"rtph265pay name=pay config-interval=-1 pt={pt} mtu={Mtu} aggregate-mode=zero-latency ! " +
            $"capsfilter name=rtp caps=application/x-rtp,media=video,encoding-name=H265,payload={pt},clock-rate=90000",

        TrackMode.H265ToH264 =>
            $"appsrc name=src is-live=true format=time do-timestamp=false " +
            $"block=false max-time=10000000000 max-bytes=0 max-buffers=0 leaky-type=downstream ! " +
            $"clocksync name=pace sync=true ! h265parse ! {Transcoder("h265", hardware)}" +
            $"h264parse config-interval=-1 ! video/x-h264,stream-format=byte-stream,alignment=au ! " +
            $"rtph264pay name=pay config-interval=-1 pt={pt} mtu={Mtu} aggregate-mode=zero-latency ! " +
            $"capsfilter name=rtp caps=application/x-rtp,media=video,encoding-name=H264,payload={pt},clock-rate=90000",

        // Reducing quality needs a decode at the source's own size before an encoder that can be
        // instructed to come down - so H.264 in still costs a decode + encode here.
        TrackMode.H264ToH264 =>
            $"appsrc name=src is-live=true format=time do-timestamp=false " +
            $"block=false max-time=10000000000 max-bytes=0 max-buffers=0 leaky-type=downstream ! " +
            $"clocksync name=pace sync=true ! h264parse ! {Transcoder("h264", hardware)}" +
            $"h264parse config-interval=-1 ! video/x-h264,stream-format=byte-stream,alignment=au ! " +
            $"rtph264pay name=pay config-interval=-1 pt={pt} mtu={Mtu} aggregate-mode=zero-latency ! " +
            $"capsfilter name=rtp caps=application/x-rtp,media=video,encoding-name=H264,payload={pt},clock-rate=90000",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Whether the D3D11 transcoder can be used for this mode: the matching D3D11 decoder and the
    /// NVENC D3D11 encoder must both be registered, and no hardware transcode may have failed yet.
    /// </summary>
    public static bool HardwareAvailable(TrackMode mode) =>
        !HardwareTranscodeFailed &&
        Exists(mode == TrackMode.H264ToH264 ? "d3d11h264dec" : "d3d11h265dec") &&
        Exists("nvd3d11h264enc");

    /// <summary>
    /// The video/x-raw caps between a decoder and a transcoding encoder: openh264enc takes I420 in
    /// system memory, nvd3d11h264enc takes D3D11 NV12.
    /// </summary>
    public static string SizeCaps(bool hardware, int width, int height) =>
        (hardware ? "video/x-raw(memory:D3D11Memory),format=NV12" : "video/x-raw,format=I420") +
        (width > 0 && height > 0 ? $",width={width},height={height},pixel-aspect-ratio=1/1" : "");

    /// <summary>
    /// Decoder + converter + the size capsfilter (name=size), then the encoder (name=enc),
    /// ahead of whatever finishes the chain.
    /// </summary>
    private static string Transcoder(string codec, bool hardware)
    {
        // The software and hardware encoders take bitrate in different units: openh264enc in bit/s
        // and nvd3d11h264enc in kbit/s. So 1500000 and 1500 are the same 1.5 Mbit/s, and changing
        // one means changing the other to match. Both use a GOP of 100 frames.
        if (!hardware)
            return $"{(codec == "h264" ? "avdec_h264" : "avdec_h265")} ! videoscale ! videoconvert ! " +
                $"capsfilter name=size caps=\"{SizeCaps(false, 0, 0)}\" ! " +
                $"openh264enc name=enc bitrate={1500000} gop-size=100 complexity=low rate-control=bitrate ! ";
        // The element name is built from the codec, so the codec must be "h264" or "h265" to match
        // the decoders that HardwareAvailable checks. The size capsfilter starts with width and
        // height of 0, which leaves the size free until its caps are replaced. The enc and size
        // names must stay as they are, because the element names are the only handles to these
        // parts of the chain.
        return $"d3d11{codec}dec ! d3d11convert ! " +
        $"capsfilter name=size caps=\"{SizeCaps(true, 0, 0)}\" ! " +
        $"nvd3d11h264enc name=enc preset=p1 tune=ultra-low-latency rc-mode=cbr bitrate={1500} gop-size=100 bframes=0 " +
        $"zerolatency=true repeat-sequence-header=true ! ";
    }

    /// <summary>
    /// This only checks that a plugin factory is registered. It does not prove the element can
    /// start on this machine, which is why HardwareTranscodeFailed exists separately.
    /// </summary>
    private static bool Exists(string factory)
    {
        // A non-zero result is a factory reference that this method owns.
        IntPtr factory_ptr = WebRtcNative.gst_element_factory_find(factory);
        // Zero means no element of this name is registered, so nothing needs releasing.
        if (factory_ptr == IntPtr.Zero) return false;
        // The reference from the find call is dropped at once, since only its existence matters
        // here. Skipping the unref would leak a reference on every check.
        WebRtcNative.gst_object_unref(factory_ptr);
        return true;
    }
}
