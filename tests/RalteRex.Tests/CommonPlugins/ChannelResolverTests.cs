/*
 * Checks that a channel resolver turns a "YT@name" camera path into one fetch of that channel's
 * streams page, picks the live entry from the page's embedded data, and hands its watch URL to the
 * next resolver in the chain. A local HttpListener serves the fixed page. YtHelpers.BaseUri is
 * pointed at it for the test and set back in a finally block, because that static property is seen
 * by every test in the process.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalteRex.Common.Plugin;
using RalteRex.CommonPlugins.StreamResolvers.YT;

namespace RalteRex.Tests.CommonPlugins;

public class ChannelResolverTests
{
    /// <summary>
    /// Records the path it was asked for and answers with that path plus "&amp;hls" as an HLS
    /// playlist, so the test can check what the channel resolver passed on and what it made of the
    /// reply.
    /// </summary>
    private sealed class RecordingChain : IStreamSourceChain
    {
        public string? Path { get; private set; }

        public Task<StreamSource> Resolve(string cameraPath, IResolverLog log, CancellationToken cancellationToken)
        {
            Path = cameraPath;
            return Task.FromResult(new StreamSource(cameraPath + "&hls", StreamSourceKind.HlsPlaylist));
        }
    }

    /// <summary>
    /// The placeholders are replaced in turn, so a title that itself contains "STYLE" would be
    /// rewritten by the last Replace.
    /// </summary>
    private static string Video(string id, string title, string style) =>
        """{"richItemRenderer":{"content":{"videoRenderer":{"videoId":"ID","title":{"runs":[{"text":"TITLE"}]},"thumbnailOverlays":[{"thumbnailOverlayTimeStatusRenderer":{"style":"STYLE"}}]}}}}"""
            .Replace("ID", id).Replace("TITLE", title).Replace("STYLE", style);

    /// <summary>A channel's streams tab as the page embeds it: one past stream, one live.</summary>
    private static readonly string StreamsPage =
        "<html><script>var ytInitialData = " +
        """{"contents":{"twoColumnBrowseResultsRenderer":{"tabs":[{"tabRenderer":{"endpoint":{"commandMetadata":{"webCommandMetadata":{"url":"/@harbour/videos"}}}}},""" +
        """{"tabRenderer":{"endpoint":{"commandMetadata":{"webCommandMetadata":{"url":"/@harbour/streams"}}},"content":{"richGridRenderer":{"contents":[""" +
        Video("past1", "Yesterday", "DEFAULT") + "," + Video("live1", "Harbour live", "LIVE") + "]}}}}]}}};</script></html>";

    [Fact]
    public async Task A_channel_path_resolves_through_the_chain_to_the_channels_live_video()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped at once so that
        // HttpListener can bind the same port number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var site = new HttpListener();
        site.Prefixes.Add($"http://127.0.0.1:{port}/");
        site.Start();
        // Serves exactly one request and returns its path. Awaiting this task therefore shows
        // which URL the resolver fetched.
        var requested = Task.Run(async () =>
        {
            var context = await site.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(StreamsPage);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });

        var defaultBase = YtHelpers.BaseUri;
        YtHelpers.BaseUri = $"http://127.0.0.1:{port}";
        try
        {
            var chain = new RecordingChain();
            var source = await new ChannelResolver(chain).Resolve("YT@harbour", new ListLog(), TestContext.Current.CancellationToken);

            // "YT@harbour" is expected to become a request for /c/harbour/streams, and only the
            // entry styled LIVE is expected to reach the chain.
            Assert.Equal("/c/harbour/streams", await requested);
            Assert.Equal($"{YtHelpers.BaseUri}/watch?v=live1", chain.Path);
            // The result is the chain's answer, with the live entry's title added as the third
            // value.
            Assert.Equal(new StreamSource(chain.Path + "&hls", StreamSourceKind.HlsPlaylist, "Harbour live"), source);
        }
        finally
        {
            YtHelpers.BaseUri = defaultBase;
        }
    }
}
