namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// Describes what the GStreamer installation can actually handle.
/// </summary>
public class PlaybackCapabilities
{
    public bool IsAudioAvailable { get; internal set; }
    /// <summary>
    /// Starts with audio off, so nothing assumes audio support until it is set internally.
    /// </summary>
    public static PlaybackCapabilities Default { get; } = new()
    {
        IsAudioAvailable = false,
    };
}
