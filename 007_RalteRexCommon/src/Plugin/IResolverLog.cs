namespace RalteRex.Common.Plugin;

/// <summary>Minimal logging surface for stream-source resolvers.</summary>
public interface IResolverLog
{
    /// <summary>
    /// Takes a format string plus arguments instead of a ready-made message.
    /// </summary>
    void Info(string fmt, params object[] args);
    void Warning(string fmt, params object[] args);
    void Error(string fmt, params object[] args);
}
