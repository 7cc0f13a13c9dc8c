namespace RalteRex.Gstreamer.Stats;

/// <summary>RTP-level stream health: received, lost, late and recovered packet counts.</summary>
public record StreamHealth
{
    /// <summary>
    /// Counts, all starting at zero, that replace the whole record on update through init-only
    /// setters.
    /// </summary>
    public long Received { get; init; }
    public long Lost { get; init; }
    public long Late { get; init; }
    public long Recovered { get; init; }
}
