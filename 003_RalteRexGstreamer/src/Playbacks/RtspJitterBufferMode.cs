namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// Jitter buffer behaviour for a gstreamer <c>rtpjitterbuffer</c> element.
/// </summary>
public enum RtspJitterBufferMode
{
	/// <summary>
	/// Pass packets through with no reordering or buffering.
	/// </summary>
	None = 0,
	/// <summary>
	/// Slave the receiver clock to the sender clock.
	/// </summary>
	Slave = 1,
	/// <summary>
	/// Buffer incoming packets to absorb inter-arrival jitter.
	/// </summary>
	Buffer = 2,
	/// <summary>
	/// Leaves the choice of mode to the jitterbuffer element.
	/// </summary>
	Auto = 3,
	/// <summary>
	/// Emit packets synchronised to the sender's timing.
	/// </summary>
	Synced = 4,
}

internal static class RtspJitterBufferModeExtensions
{
    /// <summary>
    /// A direct cast, so each member's numeric value must equal the matching rtspsrc buffer-mode
    /// value.
    /// </summary>
    public static int ToPropertyValue(this RtspJitterBufferMode mode) => (int)mode;
}
