/*
 * Keeps a list of stream source resolvers. For a camera path, it tries the available resolvers
 * that accept it, highest priority first, until one returns a source. A resolver that returns null
 * or throws only moves the search on to the next one, while cancellation ends the search.
 * Resolvers with equal priority are tried in registration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Plugin;
using NLog;

namespace RalteRex.Gui.LiveCamera.StreamSources;

/// <summary>
/// Tries the registered stream source resolvers on a camera path, highest priority first.
/// </summary>
public class StreamSourceService : IStreamSourceChain
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly List<IStreamSourceResolver> _resolvers = new();

    public void Register(IStreamSourceResolver resolver)
    {
        _resolvers.Add(resolver);
        _logger.Info("Registered stream source resolver '{0}' ({1}), priority {2}, available: {3}", resolver.Key, resolver.Name, resolver.Priority, resolver.IsAvailable);
    }
    public void RegisterRange(IEnumerable<IStreamSourceResolver> resolvers)
    {
        foreach (var resolver in resolvers)
        {
            Register(resolver);
        }
    }
    /// <summary>
    /// Returns a freshly sorted copy on every read, including resolvers that are currently
    /// unavailable.
    /// </summary>
    public IReadOnlyList<IStreamSourceResolver> Resolvers => _resolvers.OrderByDescending(r => r.Priority).ToList();

    public bool CanResolve(string cameraPath) => Candidates(cameraPath).Any();
    public async Task<StreamSource?> Resolve(string cameraPath, IResolverLog log, CancellationToken cancellationToken = default)
    {
        foreach (var resolver in Candidates(cameraPath))
        {
            try
            {
                var source = await resolver.Resolve(cameraPath, log, cancellationToken);
                if (source != null)
                    return source;

                log.Info("Resolver '{0}' could not resolve {1}; trying the next one", resolver.Key, cameraPath);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it stops the whole chain instead of counting as
                // one resolver's failure.
                throw;
            }
            catch (Exception e)
            {
                // Other failures go to the caller's log as a message and to the class logger with
                // the full exception, and then the next resolver is tried.
                log.Error("Resolver '{0}' failed on {1}: {2}", resolver.Key, cameraPath, e.Message);
                _logger.Error(e, "Stream source resolver '{0}' threw for {1}", resolver.Key, cameraPath);
            }
        }
        // Null is returned when there is no candidate, or when every candidate returned null or
        // threw.
        return null;
    }

    /// <summary>
    /// Evaluated lazily, so availability and CanResolve are checked anew on each enumeration.
    /// OrderByDescending is stable, so equal priorities keep registration order.
    /// </summary>
    private IEnumerable<IStreamSourceResolver> Candidates(string cameraPath)
        => _resolvers.Where(resolver => resolver.IsAvailable && resolver.CanResolve(cameraPath))
                     .OrderByDescending(resolver => resolver.Priority);
}
