/*
 * Holds five built-in RTSP setting bundles, from UltraLowLatency to MaxStability, and turns a
 * profile choice into one RtspProfileSettings record. Resolve and DisplayName both search Presets
 * by Profile value. A value with no preset becomes a Custom record built on the Balanced settings.
 * Resolve hands out with-expression copies, so the shared static instances stay unchanged, while
 * Presets exposes the instances themselves.
 */
using System.Linq;

namespace RalteRex.Gstreamer.Playbacks;

/// <summary>Catalogue of the built-in profiles and their lookup.</summary>
public static class RtspProfiles
{
    /// <summary>Smallest latency accepted for a custom profile.</summary>
    public const int MinLatencyMs = 100;

    /// <summary>
    /// Names Balanced, which is also the base Resolve builds every Custom result on; changing this
    /// constant does not change that base.
    /// </summary>
    public const RtspProfile Default = RtspProfile.Balanced;

    /// <summary>
    /// Resolves a profile choice into concrete pipeline settings. A preset keeps its own
    /// protocol and latency and only takes the requested audio state; for
    /// <see cref="RtspProfile.Custom"/> the operator's own values stand, over the Balanced settings.
    /// </summary>
    /// <param name="profile">Chosen profile. Anything that is not a preset resolves to <see cref="RtspProfile.Custom"/>.</param>
    /// <param name="protocol">UDP/TCP. Only used by <see cref="RtspProfile.Custom"/>.</param>
    /// <param name="latencyMs">Requested jitter-buffer latency for <see cref="RtspProfile.Custom"/>; raised to an 100 ms floor.</param>
    /// <param name="audioEnabled">Requested audio state, applied to every profile.</param>
    public static RtspProfileSettings Resolve(RtspProfile profile, RtspProtocol protocol, int latencyMs, bool audioEnabled)
    {
        // Linear scan by Profile: each preset has a distinct Profile, so at most one matches, and
        // Custom or any other value without a preset gives null. Example: Resolve(Stable, Udp, 40,
        // false) finds Stable and returns it with AudioEnabled false. It stays on TCP with 2000 ms
        // latency, ignoring the Udp and the 40.
        RtspProfileSettings? preset = Presets.FirstOrDefault(p => p.Profile == profile);
        // The with-expression copies the record, so the shared preset keeps its own AudioEnabled
        // and one call's audio choice never leaks into the next.
        if (preset != null)
            return preset with { AudioEnabled = audioEnabled };

        // Custom: the operator's values over the Balanced settings.
        return Balanced with
        {
            Profile = RtspProfile.Custom,
            DisplayName = "Custom",
            Description = "Set protocol, jitter buffer and audio by hand. Everything else keeps the " +
                          "values the app used before profiles existed.",
            Protocol = protocol,
            LatencyMs = Math.Max(latencyMs, MinLatencyMs),
            AudioEnabled = audioEnabled,
            TcpTimeout = TimeSpan.FromSeconds(30),
            DoLost = false,
        };
    }

    /// <summary>
    /// Uses the same lookup as Resolve, so Custom or any value without a preset reads "Custom",
    /// matching the DisplayName that Resolve gives Custom results.
    /// </summary>
    public static string DisplayName(RtspProfile profile) =>
        Presets.FirstOrDefault(p => p.Profile == profile)?.DisplayName ?? "Custom";

    /// <summary>
    /// LatencyMs 50 sits below MinLatencyMs because Resolve applies that floor only to Custom
    /// values, not to presets. This is the only UDP preset and has the smallest UdpBufferSize and
    /// queues. Its stall, reconnect and connect timings are the shortest, shared with LowLatency.
    /// </summary>
    private static readonly RtspProfileSettings UltraLowLatency = new()
    {
        Profile = RtspProfile.UltraLowLatency,
        DisplayName = "Ultra low latency (LAN only)",
        Description =
            "Lowest delay the pipeline can reach: UDP transport and NO clock pacing at the sink - " +
            "each frame is shown the moment it is decoded. Expect ~100-150 ms glass-to-glass. " +
            "Because frames are no longer paced, motion is displayed at network arrival cadence, " +
            "so anything but a quiet LAN will look jerky. UDP also means lost packets, so on a " +
            "link with any real loss expect brief freezes as the picture is rebuilt. Use it for a " +
            "camera you are actively watching or steering, not for a wall of cameras.",

        Protocol = RtspProtocol.Udp,
        LatencyMs = 50,
        DoRetransmission = true,
        UdpBufferSize = 51200,
        TcpTimeout = TimeSpan.FromSeconds(5),
        UdpTimeout = TimeSpan.FromSeconds(5),
        Probation = 1,
        DoLost = true,

        DepayWaitForKeyframe = false,
        DepayRequestKeyframe = true,

        PreDecoderQueue = TimeSpan.FromMilliseconds(100),
        BranchQueue = TimeSpan.FromMilliseconds(200),
        LowLatencyDecoder = true,

        SyncToClock = false,

        NoFrameStallTimeout = TimeSpan.FromSeconds(5),
        ReconnectPollInterval = TimeSpan.FromSeconds(2),
        ReconnectBackoffMax = TimeSpan.FromSeconds(8),
        ConnectTimeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Same timings and keyframe flags as UltraLowLatency, but over TCP with LatencyMs 0 and a
    /// 2097152 UdpBufferSize. It is the only preset with DoRetransmission false.
    /// </summary>
    private static readonly RtspProfileSettings LowLatency = new()
    {
        Profile = RtspProfile.LowLatency,
        DisplayName = "Low latency (LAN)",
        Description =
            "For a camera on the same switch. TCP with a 100 ms jitter buffer. Expect ~150-250 ms " +
            "glass-to-glass. Still paces frames to the clock, so motion stays smooth.",

        Protocol = RtspProtocol.Tcp,
        LatencyMs = 0,
        DoRetransmission = false,
        UdpBufferSize = 2097152,
        TcpTimeout = TimeSpan.FromSeconds(5),
        UdpTimeout = TimeSpan.FromSeconds(5),
        Probation = 1,
        DoLost = true,

        DepayWaitForKeyframe = false,
        DepayRequestKeyframe = true,

        PreDecoderQueue = TimeSpan.FromMilliseconds(150),
        BranchQueue = TimeSpan.FromMilliseconds(300),
        LowLatencyDecoder = true,
        SyncToClock = false,

        NoFrameStallTimeout = TimeSpan.FromSeconds(5),
        ReconnectPollInterval = TimeSpan.FromSeconds(2),
        ReconnectBackoffMax = TimeSpan.FromSeconds(8),
        ConnectTimeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Leaves SyncToClock and RecoverCameraClock at the RtspProfileSettings initializer values, and
    /// so does every Custom result built from it. From here on, presets set DepayWaitForKeyframe
    /// true and LowLatencyDecoder false, with Probation 2 or more.
    /// </summary>
    private static readonly RtspProfileSettings Balanced = new()
    {
        Profile = RtspProfile.Balanced,
        DisplayName = "Balanced",
        Description =
            "The default. TCP with a 500 ms jitter buffer - survives ordinary network hiccups " +
            "without a noticeable delay. Expect ~600-800 ms glass-to-glass.",

        Protocol = RtspProtocol.Tcp,
        LatencyMs = 500,
        DoRetransmission = true,
        UdpBufferSize = 524288,
        TcpTimeout = TimeSpan.FromSeconds(20),
        UdpTimeout = TimeSpan.FromSeconds(5),
        Probation = 2,
        DoLost = true,

        DepayWaitForKeyframe = true,
        DepayRequestKeyframe = true,

        PreDecoderQueue = TimeSpan.FromMilliseconds(400),
        BranchQueue = TimeSpan.FromMilliseconds(500),
        LowLatencyDecoder = false,

        NoFrameStallTimeout = TimeSpan.FromSeconds(15),
        ReconnectPollInterval = TimeSpan.FromSeconds(5),
        ReconnectBackoffMax = TimeSpan.FromSeconds(15),
        ConnectTimeout = TimeSpan.FromSeconds(45),
    };

    /// <summary>
    /// Deeper than Balanced at each buffer: 2000 ms latency, a 1 s pre-decoder queue and a 750 ms
    /// branch queue. It sets RecoverCameraClock false, which Balanced leaves at its default.
    /// </summary>
    private static readonly RtspProfileSettings Stable = new()
    {
        Profile = RtspProfile.Stable,
        DisplayName = "Stable (WAN / internet)",
        Description =
            "For a camera reached over the internet or a busy link. TCP with a 2 s jitter buffer " +
            "and deeper pre-decoder buffering, so multi-second jitter rides through instead of " +
            "freezing. Expect ~2.5 s glass-to-glass.",

        Protocol = RtspProtocol.Tcp,
        LatencyMs = 2000,
        DoRetransmission = true,
        UdpBufferSize = 2097152,
        TcpTimeout = TimeSpan.FromSeconds(30),
        UdpTimeout = TimeSpan.FromSeconds(10),
        Probation = 2,
        DoLost = true,

        DepayWaitForKeyframe = true,
        DepayRequestKeyframe = true,

        PreDecoderQueue = TimeSpan.FromSeconds(1),
        BranchQueue = TimeSpan.FromMilliseconds(750),
        LowLatencyDecoder = false,

        RecoverCameraClock = false,

        NoFrameStallTimeout = TimeSpan.FromSeconds(25),
        ReconnectPollInterval = TimeSpan.FromSeconds(5),
        ReconnectBackoffMax = TimeSpan.FromSeconds(30),
        ConnectTimeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// Has the largest value of any preset for latency, UdpBufferSize, Probation, both queues and
    /// every timeout and reconnect timing.
    /// </summary>
    private static readonly RtspProfileSettings MaxStability = new()
    {
        Profile = RtspProfile.MaxStability,
        DisplayName = "Max stability (poor link)",
        Description =
            "For LTE/4G, Wi-Fi bridges and anything that drops out for seconds at a time. TCP " +
            "with a 4 s jitter buffer and a patient watchdog that waits out a hiccup rather than " +
            "rebuilding the pipeline. Expect ~4.5 s glass-to-glass.",

        Protocol = RtspProtocol.Tcp,
        LatencyMs = 4000,
        DoRetransmission = true,
        UdpBufferSize = 4194304,
        TcpTimeout = TimeSpan.FromSeconds(60),
        UdpTimeout = TimeSpan.FromSeconds(20),
        Probation = 3,
        DoLost = true,

        DepayWaitForKeyframe = true,
        DepayRequestKeyframe = true,

        PreDecoderQueue = TimeSpan.FromSeconds(2),
        BranchQueue = TimeSpan.FromSeconds(1),
        LowLatencyDecoder = false,
        RecoverCameraClock = false,

        NoFrameStallTimeout = TimeSpan.FromSeconds(40),
        ReconnectPollInterval = TimeSpan.FromSeconds(10),
        ReconnectBackoffMax = TimeSpan.FromSeconds(60),
        ConnectTimeout = TimeSpan.FromSeconds(90),
    };

    /// <summary>
    /// Must stay below the five fields: C# runs static initializers top to bottom, so declared
    /// above them this array would hold nulls.
    /// </summary>
    public static IReadOnlyList<RtspProfileSettings> Presets { get; } = new[] { UltraLowLatency, LowLatency, Balanced, Stable, MaxStability };
}
