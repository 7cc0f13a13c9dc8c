using System.Threading;
using System.Threading.Tasks;

namespace RalteRex.Common.Plugin;

/// <summary>
/// One input type for a camera (HLS, RTSP, ...). The resolver decides
/// whether it can handle a configured camera path and obtains the
/// concrete stream.
/// </summary>
public interface IStreamSourceResolver
{
    /// <summary>Registry key, e.g. "hls", "rtsp".</summary>
    string Key { get; }

    /// <summary>Display name for logs.</summary>
    string Name { get; }

    /// <summary>Chain priority.</summary>
    int Priority { get; }

    /// <summary>False if this resolver is unavailable on the current platform.</summary>
    bool IsAvailable { get; }

    /// <summary>True when this resolver can handle the given camera path.</summary>
    bool CanResolve(string cameraPath);

    /// <summary>
    /// Called after CanResolve has returned true for the same path; pass the log through for
    /// diagnostics.
    /// </summary>
    Task<StreamSource> Resolve(string cameraPath, IResolverLog log, CancellationToken cancellationToken);
}
