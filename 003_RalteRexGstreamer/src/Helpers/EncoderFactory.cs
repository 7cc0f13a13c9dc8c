/*
 * Picks GStreamer H.264 encoders, H.264 and H.265 decoders and an AAC encoder. It probes candidate
 * element factories in a fixed priority order and returns a definition for the first one that
 * loads and reaches READY, with a software element as the last resort. Hardware encoders can also
 * be retired for the rest of the process. GstEvents passes each pipeline error text to
 * NoteRuntimeFailure, which maps a session-setup failure to a factory name and adds it to a static
 * set. IsEncoderUsable checks that set first, so later Create calls skip the retired encoder, and
 * DisabledGeneration is bumped on each new entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RalteRex.Gstreamer.ElementDefinition;
using NLog;

namespace RalteRex.Gstreamer.Helpers;

public class EncoderFactory
{
    /// <summary>
    /// Instance logger; the static NoteRuntimeFailure cannot reach it, so it fetches its own.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Keyframe spacing in frames; 60 is also the default of keyframeInterval in the Create
    /// methods, where it becomes gop_size or key_int_max.
    /// </summary>
    public const int DvrKeyframeInterval = 60;
    public const int ClipKeyframeInterval = 10;

    /// <summary>
    /// Wraps every chosen factory in a NewElementDefinition with an empty signal-handler list;
    /// parameters is the anonymous property object built at each call site, or null.
    /// </summary>
    private ElementDefinitionBase New(string factoryName, string elementName, object? parameters = null) =>
        new NewElementDefinition(factoryName, elementName, parameters, new List<SignalHandlerDefinition>());

    // Hardware encoder factories that failed to open an encode session at runtime.
    // They stay disabled for the rest of the process.
    private static readonly HashSet<string> _runtimeFailed = new(StringComparer.Ordinal);

    // Type names that appear in native error text, mapped to the encoder factory
    // each one belongs to.
    private static readonly (string Marker, string Factory)[] _hardwareEncoders =
    {
        ("GstNvH264Enc", "nvh264enc"),
        ("GstNvH264SLEnc", "nvh264enc"),
        ("GstNvD3D11H264Enc", "nvd3d11h264enc"),
        ("GstQsvH264Enc", "qsvh264enc"),
        ("GstAmfH264Enc", "amfh264enc"),
        ("GstMFH264Enc", "mfh264enc"),
    };

    /// <summary>Generation of the disabled-encoder set; changes whenever it changes.</summary>
    public static int DisabledGeneration => Volatile.Read(ref _disabledGeneration);
    /// <summary>
    /// Incremented with Interlocked only after a factory is newly added to _runtimeFailed, so a
    /// caller that saved DisabledGeneration can compare it to learn that a new selection may pick a
    /// different encoder.
    /// </summary>
    private static int _disabledGeneration;

    // Returns whether the encoder was newly disabled rather than whether a
    // runtime failure happened to be seen.
    public static bool NoteRuntimeFailure(string errorText)
    {
        // Null or empty text returns false, as does text that lacks both session markers or names
        // no known encoder type; the set is left untouched in all these cases.
        if (string.IsNullOrEmpty(errorText))
            return false;

        // Only session-setup failures disable an encoder.
        if (!errorText.Contains("init_session", StringComparison.OrdinalIgnoreCase) &&
            !errorText.Contains("open session", StringComparison.OrdinalIgnoreCase))
            return false;

        // The native message names the encoder's type, which maps to its factory.
        var hardware = _hardwareEncoders.FirstOrDefault(e => errorText.Contains(e.Marker, StringComparison.Ordinal));
        // FirstOrDefault on a tuple array yields (null, null) when no marker matches, so a null
        // Factory means no known encoder. Example: text containing "init_session" and
        // "GstQsvH264Enc" maps to qsvh264enc, and "GstNvH264SLEnc" maps to nvh264enc.
        if (hardware.Factory == null)
            return false;

        // The set is static, shared by every factory instance and by any thread reporting bus
        // errors, so each read and write locks on it.
        lock (_runtimeFailed)
        {
            // Add returns false for a factory already retired, so a repeated failure returns false
            // without bumping the generation or logging again.
            if (!_runtimeFailed.Add(hardware.Factory))
                return false;
        }

        Interlocked.Increment(ref _disabledGeneration);
        LogManager.GetCurrentClassLogger().Warn("{0} could not open an encode session and is disabled for the rest of this process - recording and clip extraction fall back to the next encoder. Original error: {1}",
            hardware.Factory, errorText);
        return true;
    }

    /// <summary>
    /// Usable means not retired at runtime, registered, and able to bring a fresh instance to
    /// READY; the probe runs again on every call, and only runtime failures are remembered.
    /// </summary>
    private bool IsEncoderUsable(string factoryName)
    {
        lock (_runtimeFailed)
        {
            if (_runtimeFailed.Contains(factoryName))
                return false;
        }

        if (Gst.ElementFactory.Find(factoryName) == null)
            return false;

        // The element alone must reach READY, which fails fast on a missing driver
        // or unsupported hardware.
        try
        {
            var probe = Gst.ElementFactory.Make(factoryName);
            if (probe == null)
                return false;
            // The probe is returned to NULL and disposed before the result is compared; any result
            // other than Success, including Async, counts as unusable.
            var result = probe.SetState(Gst.State.Ready);
            probe.SetState(Gst.State.Null);
            probe.Dispose();
            return result == Gst.StateChangeReturn.Success;
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Encoder probe failed for {0}", factoryName);
            return false;
        }
    }

    /// <summary>
    /// Same probe as IsEncoderUsable but without the runtime-failure set, so NoteRuntimeFailure
    /// never retires a decoder.
    /// </summary>
    private bool IsDecoderUsable(string factoryName)
    {
        if (Gst.ElementFactory.Find(factoryName) == null)
            return false;

        try
        {
            var probe = Gst.ElementFactory.Make(factoryName);
            if (probe == null)
                return false;
            var result = probe.SetState(Gst.State.Ready);
            probe.SetState(Gst.State.Null);
            probe.Dispose();
            return result == Gst.StateChangeReturn.Success;
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Decoder probe failed for {0}", factoryName);
            return false;
        }
    }

    /// <summary>
    /// Tries qsvh264enc, nvh264enc, amfh264enc, x264enc, then openh264enc. The bitrate is 4000 kbps
    /// for all of them; openh264enc takes bits per second, so it gets 4 000 000. keyframeInterval
    /// reaches only the nvh264enc, x264enc and openh264enc settings.
    /// </summary>
    public ElementDefinitionBase CreateX264Encoder(string name, int keyframeInterval = 60)
    {
        var bitrateKbps = 4000;

        // Hardware H.264 encoders, in priority order.
        if (IsEncoderUsable("qsvh264enc"))
        {
            _logger.Info("Continuous recording encoder: qsvh264enc (Intel Quick Sync)");
            return New("qsvh264enc", name, new
            {
                bitrate = (uint)bitrateKbps,
                b_frames_count = 7u
            });
        }

        if (IsEncoderUsable("nvh264enc"))
        {
            _logger.Info("Continuous recording encoder: nvh264enc (NVIDIA NVENC)");
            return New("nvh264enc", name, new
            {
                preset = 4, // low-latency-hq
                rc_lookahead = 0,
                gop_size = keyframeInterval, // frames
                bitrate = (uint)bitrateKbps
            });
        }

        if (IsEncoderUsable("amfh264enc"))
        {
            _logger.Info("Continuous recording encoder: amfh264enc (AMD AMF)");
            return New("amfh264enc", name, new
            {
                bitrate = (uint)bitrateKbps
            });
        }

        // Software fallbacks for machines with no usable hardware encoder:
        // x264 first, then OpenH264.
        if (IsEncoderUsable("x264enc"))
        {
            _logger.Info("Continuous recording encoder: x264enc (software fallback)");
            return New("x264enc", name, new
            {
                speed_preset = 0,
                tune = 4, // zerolatency
                pass = 0, // cbr (6 is no x264enc pass mode)
                key_int_max = keyframeInterval,
                bitrate = bitrateKbps,
            });
        }

        if (IsEncoderUsable("openh264enc"))
        {
            _logger.Info("Continuous recording encoder: openh264enc (software fallback)");
            return New("openh264enc", name, new
            {
                bitrate = (uint)(bitrateKbps * 1000),
                gop_size = (uint)keyframeInterval,
                enable_frame_skip = false
            });
        }

        // Reached only when all five probes fail, which includes encoders retired by
        // NoteRuntimeFailure.
        throw new InvalidOperationException(
            "No usable H.264 encoder: hardware encoders are unavailable or retired, and neither x264enc nor openh264enc can be loaded from the bundled GStreamer runtime.");
    }

    // The Direct3D 11 H.264 encoder chain for continuous recording, or null when
    // unusable. nvd3d11h264enc takes Direct3D 11 memory, so d3d11upload and
    // d3d11convert precede it.
    public IReadOnlyList<ElementDefinitionBase>? CreateD3D11H264EncoderChain(string name, int keyframeInterval = 60)
    {
        // A retired or failing nvd3d11h264enc yields null rather than an exception.
        if (!IsEncoderUsable("nvd3d11h264enc"))
            return null;

        var bitrateKbps = 4000;
        _logger.Info("Continuous recording encoder: nvd3d11h264enc (NVIDIA NVENC, Direct3D11 zero-copy)");
        // The two helper elements get suffixed names so all three stay distinct, while the encoder
        // itself keeps name.
        return new[]
        {
            New("d3d11upload", name + "-d3d11upload"),
            New("d3d11convert", name + "-d3d11convert"),
            New("nvd3d11h264enc", name, new
            {
                preset = 5,
                rc_lookahead = 0,
                gop_size = keyframeInterval, // frames
                bitrate = (uint)bitrateKbps
            })
        };
    }

    public ElementDefinitionBase CreateAacEncoder(string name)
    {
        // Only voaacenc is probed; avenc_aac is returned without a probe.
        if (IsEncoderUsable("voaacenc"))
        {
            _logger.Info("Clip extraction audio encoder: voaacenc");
            return New("voaacenc", name);
        }

        _logger.Warn("voaacenc is not available; falling back to avenc_aac for clip extraction audio");
        return New("avenc_aac", name);
    }

    public ElementDefinitionBase CreateH264Decoder(string name)
    {
        // Order is Direct3D 11, Quick Sync, NVDEC, Direct3D 12, then avdec_h264, which is returned
        // unprobed as the fallback.
        if (IsDecoderUsable("d3d11h264dec"))
        {
            _logger.Info("RTSP decoder: d3d11h264dec (Direct3D11 hardware decode)");
            return New("d3d11h264dec", name);
        }

        if (IsDecoderUsable("qsvh264dec"))
        {
            _logger.Info("RTSP decoder: qsvh264dec (Intel Quick Sync)");
            return New("qsvh264dec", name);
        }

        if (IsDecoderUsable("nvh264dec"))
        {
            _logger.Info("RTSP decoder: nvh264dec (NVIDIA NVDEC)");
            return New("nvh264dec", name);
        }

        if (IsDecoderUsable("d3d12h264dec"))
        {
            _logger.Info("RTSP decoder: d3d12h264dec (Direct3D12 hardware decode)");
            return New("d3d12h264dec", name);
        }

        _logger.Info("RTSP decoder: avdec_h264 (software fallback)");
        return New("avdec_h264", name);
    }

    /// <summary>
    /// Same order and fallback rule as CreateH264Decoder, using the H.265 variants.
    /// </summary>
    public ElementDefinitionBase CreateH265Decoder(string name)
    {
        if (IsDecoderUsable("d3d11h265dec"))
        {
            _logger.Info("RTSP decoder: d3d11h265dec (Direct3D11 hardware decode)");
            return New("d3d11h265dec", name);
        }

        if (IsDecoderUsable("qsvh265dec"))
        {
            _logger.Info("RTSP decoder: qsvh265dec (Intel Quick Sync)");
            return New("qsvh265dec", name);
        }

        if (IsDecoderUsable("nvh265dec"))
        {
            _logger.Info("RTSP decoder: nvh265dec (NVIDIA NVDEC)");
            return New("nvh265dec", name);
        }

        if (IsDecoderUsable("d3d12h265dec"))
        {
            _logger.Info("RTSP decoder: d3d12h265dec (Direct3D12 hardware decode)");
            return New("d3d12h265dec", name);
        }

        _logger.Info("RTSP decoder: avdec_h265 (software fallback)");
        return New("avdec_h265", name);
    }
}
