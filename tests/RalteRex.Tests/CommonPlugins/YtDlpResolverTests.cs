/*
 * Runs YtDlpResolver with PATH rewritten so that the only yt-dlp it can find is the stub under
 * stubs/yt-dlp, or none at all. The first test checks that the stub's replies for a live URL, a
 * clip and an unavailable video become the expected stream sources, or null with a logged warning.
 * The second checks that without yt-dlp the resolver reports itself unavailable, resolves to null
 * and logs nothing. Both tests sit in ProcessWideState because PATH is shared by the whole
 * process.
 */
using RalteRex.Common.Plugin;
using RalteRex.CommonPlugins.StreamResolvers.YT;

namespace RalteRex.Tests.CommonPlugins;

[Collection(nameof(ProcessWideState))]
public class YtDlpResolverTests
{
    /// <summary>Runs with PATH holding the stand-in yt-dlp (stubs/yt-dlp) or with no yt-dlp at all.</summary>
    private static async Task<T> WithPath<T>(bool fake, Func<Task<T>> run)
    {
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // Drops every PATH entry that contains a yt-dlp file, so an installed copy cannot be
        // found.
        var dirs = path.Split(':').Where(d => !File.Exists(Path.Combine(d, "yt-dlp")));
        if (fake)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries to the first folder holding stubs/yt-dlp. If none
            // exists, root becomes null past the file-system root and the next check throws.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "yt-dlp")))
                root = root.Parent!;
            dirs = dirs.Prepend(Path.Combine(root.FullName, "stubs", "yt-dlp"));
        }

        // PATH is split and joined on ':', the Unix separator.
        Environment.SetEnvironmentVariable("PATH", string.Join(':', dirs));
        try
        {
            return await run();
        }
        finally
        {
            // Runs even when run throws, so later tests see the original PATH.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private static Task<StreamSource?> Resolve(string url, ListLog log) =>
        new YtDlpResolver().Resolve(url, log, TestContext.Current.CancellationToken);

    [Fact]
    public async Task The_metadata_yt_dlp_prints_becomes_a_stream_source()
    {
        var log = new ListLog();
        // IsAvailable and every Resolve call are made inside WithPath, while the rewritten PATH is
        // in effect.
        var (available, live, clip, unavailable) = await WithPath(true, async () => (new YtDlpResolver().IsAvailable,
            await Resolve("https://www.youtube.com/watch?v=live1", log),
            await Resolve("https://youtu.be/clip1", log),
            await Resolve("https://www.youtube.com/watch?v=unavailable", log)));

        Assert.True(available);
        Assert.Equal(new StreamSource("https://media.example/master.m3u8", StreamSourceKind.HlsMultivariantPlaylist, "Harbour live"), live);
        Assert.Equal(new StreamSource("https://media.example/22.mp4", StreamSourceKind.Direct, "Harbour clip"), clip);
        Assert.Null(unavailable);
        // The stub's exit code and error text are expected to come through as a single warning
        // line.
        Assert.Contains(log.Lines, l => l.StartsWith("W yt-dlp exited with 1: ERROR: [youtube]") && l.EndsWith("Video unavailable"));
    }

    [Fact]
    public async Task Without_yt_dlp_on_PATH_it_is_unavailable_and_resolves_nothing()
    {
        var log = new ListLog();
        var (available, source) = await WithPath(false, async () => (new YtDlpResolver().IsAvailable,
            await Resolve("https://www.youtube.com/watch?v=live1", log)));

        Assert.False(available);
        Assert.Null(source);
        Assert.Empty(log.Lines);
    }
}
