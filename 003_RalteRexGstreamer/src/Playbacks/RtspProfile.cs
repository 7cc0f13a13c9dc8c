namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// Names a bundle of tuned values for an RTSP source, so the operator chooses a trade-off
/// (latency vs stability).
/// </summary>
public enum RtspProfile
{
    /// <summary>The default.</summary>
    Balanced,

    /// <summary>Interactive camera on a LAN: UDP and no clock pacing at the sink. ~100-150 ms glass-to-glass.</summary>
    UltraLowLatency,

    /// <summary>LAN camera over TCP. ~150-250 ms glass-to-glass.</summary>
    LowLatency,

    /// <summary>TCP with a 2 s jitter buffer and deeper pre-decoder buffering, so multi-second jitter is absorbed instead of freezing. ~2.5 s glass-to-glass.</summary>
    Stable,

    /// <summary>TCP with a 4 s jitter buffer and a patient watchdog, for LTE/4G, Wi-Fi bridges and links that drop out for whole seconds. ~4.5 s glass-to-glass.</summary>
    MaxStability,

    /// <summary>Operator chose the transport and latency by hand.</summary>
    Custom
}
