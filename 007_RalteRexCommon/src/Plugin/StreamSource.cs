namespace RalteRex.Common.Plugin;

/// <summary>
/// A stream a resolver found for a camera path: the URI to play, how to access it, and the title
/// and duration when the source tells them.
/// </summary>
public record StreamSource(string Uri, StreamSourceKind Kind, string? Title = null, TimeSpan? Duration = null);
