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
    /// <summary>A plain media URL the provider plays as it is.</summary>
    Direct,
    /// <summary>An HLS media playlist.</summary>
    HlsPlaylist,
    /// <summary>An HLS playlist listing variants of several qualities.</summary>
    HlsMultivariantPlaylist,
}
