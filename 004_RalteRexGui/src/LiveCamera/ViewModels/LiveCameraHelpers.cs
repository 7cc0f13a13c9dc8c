/*
 * Turns a web address into a playable stream address and a display title. GetCameraUrlAndName
 * passes YouTube links straight through and looks up their page title. For any other page it
 * downloads the HTML, picks the best .m3u8 link from it, and uses
 * ResolveRelativePathRespectingQuery to make that link absolute against the page address.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.CommonPlugins.StreamResolvers.YT;
using RalteRex.Gui.Helpers;

namespace RalteRex.Gui.LiveCamera.ViewModels;

internal class LiveCameraHelpers
{
    public static string ResolveRelativePathRespectingQuery(string baseUri, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(baseUri))
            throw new ArgumentException("Base URI cannot be null or empty.", nameof(baseUri));
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new ArgumentException("Relative path cannot be null or empty.", nameof(relativePath));

        Uri baseUriParsed = new Uri(baseUri);
        string basePath = baseUriParsed.AbsolutePath;

        if (!basePath.EndsWith("/"))
        {
            int lastSlash = basePath.LastIndexOf('/');
            basePath = lastSlash >= 0 ? basePath.Substring(0, lastSlash + 1) : "/";
        }

        string baseUriWithoutQuery = baseUriParsed.GetLeftPart(UriPartial.Authority) + basePath;
        Uri combinedUri = new Uri(new Uri(baseUriWithoutQuery), relativePath.TrimStart('/'));
        return combinedUri.ToString();
    }

    public static async Task<(string? Url, string Title)> GetCameraUrlAndName(
        string? url, CancellationToken cancellationToken = default)
    {
        if (url == null)
            return (null, "");

        if (url.Contains("youtube.com"))
        {
            var cameraName = url;
            var title = await YtHelpers.TryGetPageTitle(url, cancellationToken);
            return (cameraName, title ?? "YouTube live");
        }

        string? m3u8 = null;
        string title = "Website camera";

        using var httpClient = new HttpClient();
        // Tries up to five times and waits one second after each attempt that finds no playlist
        // link; the title comes from the last page fetched. Network and cancellation exceptions
        // propagate to the caller.
        for (int i = 0; i < 5; i++)
        {
            var pageContent = await httpClient.GetStringAsync(url, cancellationToken);
            m3u8 = M3u8Extractor.ExtractBestM3u8Url(pageContent);
            title = YtHelpers.ExtractTitle(pageContent) ?? "Website camera";
            if (!string.IsNullOrEmpty(m3u8))
                break;
            await Task.Delay(1000, cancellationToken);
        }

        if (m3u8 == null)
            return (null, "");

        return (LiveCameraHelpers.ResolveRelativePathRespectingQuery(url, m3u8), title);
    }
}
