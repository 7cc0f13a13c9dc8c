using System;

namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// Timing/robustness tuning applied on top of the shared <c>rtspsrc</c> configuration.
/// </summary>
public sealed record RtspProfileSettings
{
    public RtspProfile Profile { get; init; }

    public string DisplayName { get; init; } = "";

    public string Description { get; init; } = "";

    // --- rtspsrc tuning ---

    public RtspProtocol Protocol { get; init; } = RtspProtocol.Tcp;

    /// <summary>
    /// Jitter buffer latency in milliseconds, shown in Summary; a delay above this by more than
    /// DelayWatchdogMargin triggers a heal.
    /// </summary>
    public int LatencyMs { get; init; } = 500;

    public bool DoRetransmission { get; init; } = true;

    public int UdpBufferSize { get; init; } = 524288;

    /// <summary>
    /// Time allowed to hold the TCP connection before it is treated as timed out.
    /// </summary>
    public TimeSpan TcpTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Time with no UDP packets before the source gives up on UDP.
    /// </summary>
    public TimeSpan UdpTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Number of consecutive packets a new source must send before it is accepted.
    /// </summary>
    public int Probation { get; init; } = 2;

    /// <summary>rtspsrc <c>do-lost</c>.</summary>
    public bool DoLost { get; init; } = true;

    // --- Depayloader ---

    /// <summary>Drop stream until the next keyframe after a loss/discont (<c>wait-for-keyframe</c>).</summary>
    public bool DepayWaitForKeyframe { get; init; } = true;

    /// <summary>Ask the source unit to retransmit a keyframe after loss (<c>request-keyframe</c>).</summary>
    public bool DepayRequestKeyframe { get; init; } = true;

    // --- Camera-clock recovery ---

    /// <summary>
    /// When false, PTS discontinuities are not healed and the camera clock is used as-is.
    /// </summary>
    public bool RecoverCameraClock { get; init; } = true;

    /// <summary>Delay (latency minus configured latency) above which a heal is due.</summary>
    public TimeSpan DelayWatchdogMargin { get; init; } = TimeSpan.FromSeconds(1.5);

    /// <summary>Wall-clock quiet window between watchdog heals.</summary>
    public TimeSpan DelayWatchdogPeriod { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// <c>max-size-time</c> of the queue between the depayloader and the decoder.
    /// </summary>
    public TimeSpan PreDecoderQueue { get; init; } = TimeSpan.FromSeconds(0.4);

    // --- Output branch ---

    public TimeSpan BranchQueue { get; init; } = TimeSpan.FromSeconds(0.5);

    /// <summary>Sync the video sink to the pipeline clock (clock-smoothed pacing, A/V sync).</summary>
    public bool SyncToClock { get; init; } = true;

    /// <summary>D3D11 buffer pool expectation: latency-only vs latency + throughput overlap.</summary>
    public bool LowLatencyDecoder { get; init; } = false;

    // --- Audio ---

    public bool AudioEnabled { get; init; } = true;

    public RtspJitterBufferMode JitterBufferMode { get; init; }

    // --- Reconnection ---

    /// <summary>Declare the RTSP session dead after this long without a decoded frame.</summary>
    public TimeSpan NoFrameStallTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan ReconnectPollInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Upper bound on the wait between reconnect attempts, so the backoff stops growing at 15 s.
    /// </summary>
    public TimeSpan ReconnectBackoffMax { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>One-line description of how this profile is tuned.</summary>
    public string Summary =>
        $"{ProtocolName(Protocol)} · " +
        $"{LatencyMs} ms jitter buffer · " +
        $"retransmission {(DoRetransmission ? "on" : "off")} · " +
        $"stall watchdog {NoFrameStallTimeout.TotalSeconds:0}s · " +
        $"audio {(AudioEnabled ? "on" : "off")}" +
        (RecoverCameraClock ? "" : " · camera clock as-is (delay watchdog)") +
        (DepayWaitForKeyframe ? "" : " · no keyframe wait") +
        (SyncToClock ? "" : " · unpaced (sink sync off)");

    /// <summary>
    /// Unknown enum values fall back to the enum name, so the summary never throws on a newly added
    /// protocol.
    /// </summary>
    public static string ProtocolName(RtspProtocol protocol) => protocol switch
    {
        RtspProtocol.Tcp => "TCP",
        RtspProtocol.Udp => "UDP",
        RtspProtocol.UdpTcp => "UDP (fallback TCP)",
        RtspProtocol.UdpMcast => "UDP multicast",
        RtspProtocol.Http => "HTTP tunnel",
        RtspProtocol.Tls => "TLS",
        _ => protocol.ToString()
    };
}
