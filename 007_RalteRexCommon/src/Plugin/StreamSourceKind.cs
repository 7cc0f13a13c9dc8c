namespace RalteRex.Common.Plugin;

/// <summary>How the provider should access a resolved stream.</summary>
public enum StreamSourceKind
{
    /// <summary>
    /// Auto leaves the choice of access method to the provider.
    /// </summary>
    Auto,
    Hls,
    Rtsp,
}
