using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Plugin;
using RalteRex.CommonPlugins.StreamResolvers.YT;

namespace RalteRex.CommonPlugins.StreamResolvers.YT;

/// <summary>
/// Resolves a YouTube <em>channel</em> URI (<c>YT@name</c>) into the live
/// video on that channel by delegating to <see cref="IStreamSourceChain"/>
/// once the live URL has been discovered.
/// </summary>
/// <remarks>
/// Only URIs starting with <see cref="PathPrefix"/> are handled.
/// </remarks>
public sealed class ChannelResolver : IStreamSourceResolver
{
    private readonly IStreamSourceChain _chain;

    /// <summary>Camera-path prefix that identifies a YT channel URI.</summary>
    public const string PathPrefix = "YT@";

    public ChannelResolver(IStreamSourceChain chain)
    {
        _chain = chain;
    }

    public string Key => "youtube-channel";
    public string Name => "YouTube channel";
    public int Priority => 0;
    public bool IsAvailable => true;

    public bool CanResolve(string cameraPath) =>
        cameraPath.StartsWith(PathPrefix, StringComparison.Ordinal);

    public async Task<StreamSource?> Resolve(string cameraPath, IResolverLog log, CancellationToken cancellationToken)
    {
        // Everything after the prefix is the channel name; "YT@" alone gives an empty name and no
        // result.
        var channelName = cameraPath.Substring(PathPrefix.Length);
        if (string.IsNullOrWhiteSpace(channelName))
        {
            log.Warning("No channel name in the camera path '{0}'", cameraPath);
            return null;
        }

        var live = await YtHelpers.GetYoutubeLiveVidoesFromChannel(channelName, log);
        // When several live videos are found, only the first is used.
        var video = live.FirstOrDefault();
        if (video == null)
        {
            log.Warning("No live videos found on the {0} channel", channelName);
            return null;
        }

        log.Info("Channel {0} is live: {1}", channelName, video.title);

        // Hand off to the chain with the live video's URL.
        var resolved = await _chain.Resolve(video.url, log, cancellationToken);
        // Keeps the title the chain found and falls back to the live video's title only when it
        // has none.
        return resolved is null ? null : resolved with { Title = resolved.Title ?? video.title };
    }
}
