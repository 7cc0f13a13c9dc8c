using System.Threading;
using System.Threading.Tasks;

namespace RalteRex.Common.Plugin;

/// <summary>
/// Chain of <see cref="IStreamSourceResolver"/>s that resolves a camera path
/// to a stream source.
/// </summary>
public interface IStreamSourceChain
{
    /// <summary>
    /// Tries its resolvers for the camera path and returns the stream source found.
    /// </summary>
    Task<StreamSource> Resolve(string cameraPath, IResolverLog log, CancellationToken cancellationToken);
}
