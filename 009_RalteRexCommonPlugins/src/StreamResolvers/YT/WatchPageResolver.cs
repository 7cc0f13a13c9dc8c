/*
 * Claims any camera path containing "youtube.com" in any letter case, fetches its stream list
 * through YtHelpers, and returns the variant with the largest Bandwidth as an HLS playlist source
 * with no title or duration. It returns null when the list is empty or the chosen entry has no
 * Uri.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Plugin;
using RalteRex.CommonPlugins.StreamResolvers.YT;

namespace RalteRex.CommonPlugins.StreamResolvers.YT;

/// <summary>
/// Built-in YouTube resolver. Picks the highest-bandwidth HLS variant
/// returned by <c>YtHelpers.GetYtStreams</c>.
/// </summary>
public sealed class WatchPageResolver : IStreamSourceResolver
{
    public string Key => "youtube-watch-page";
    public string Name => "YouTube (built-in)";
    public int Priority => 0;

    public bool IsAvailable => true;

    public bool CanResolve(string cameraPath)
    {
        return cameraPath.Contains("youtube.com", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<StreamSource?> Resolve(string cameraPath, IResolverLog log, CancellationToken cancellationToken)
    {
        var streams = await YtHelpers.GetYtStreams(cameraPath, log, cancellationToken);
        if (streams.Count == 0)
        {
            return null;
        }

        // Among equal bandwidths, MaxBy keeps the first entry in list order.
        var best = streams.MaxBy(stream => stream.Bandwidth);
        if (best?.Uri is null)
        {
            return null;
        }

        return new StreamSource(best.Uri, StreamSourceKind.HlsPlaylist, null, default(TimeSpan?));
    }
}
