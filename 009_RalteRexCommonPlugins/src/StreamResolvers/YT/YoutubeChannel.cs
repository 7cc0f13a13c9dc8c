/*
 * Reads YouTube pages over one shared HttpClient to find a video's HLS manifest and title, and to
 * list a channel's live videos. TryGetHlsManifest refetches a watch page until ExtractM3u8Uri
 * spots an .m3u8 URL in the raw HTML, and GetYtStreams then downloads that manifest and parses it
 * into variant stream entries. The channel path fetches the streams tab, cuts the ytInitialData
 * JSON out of the page, picks the tab whose URL mentions "streams" and keeps only videos marked
 * LIVE. BaseUri builds both the channel URL and the watch URLs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using RalteRex.Common.Helpers;
using RalteRex.Common.Plugin;
using M3U8Parser.Tags;

namespace RalteRex.CommonPlugins.StreamResolvers.YT;

public record YtVideo( string url, string title )
{
}

public static class YtHelpers
{
	/// <summary>Where channel pages are read and watch URLs point; settable so runs can use a local page.</summary>
	public static string BaseUri { get; set; } = "https://www.youtube.com";
	/// <summary>
	/// One static client serves every request in this class.
	/// </summary>
	private static readonly HttpClient _httpClient = new HttpClient();

	/// <summary>
	/// YouTube's markup for a live stream. It is only used to <em>report</em> why no manifest
	/// was found, never to decide how to resolve.
	/// </summary>
	private const string LiveContentMarker = "\"isLiveContent\":true";

	/// <summary>
	/// How many times the watch page is fetched before its HLS manifest is given up on.
	/// </summary>
	private const int WatchPageAttempts = 8;

	private static readonly TimeSpan WatchPageRetryDelay = TimeSpan.FromMilliseconds( 500 );

	/// <summary>
	/// Fetches the watch page and reads the video title from it, without looking for an HLS
	/// manifest (use <see cref="TryGetHlsManifest"/> for that).
	/// </summary>
	public static async Task<string?> TryGetPageTitle( string watchUrl, CancellationToken cancellationToken = default )
	{
		// Only HttpRequestException is turned into null; cancellation and other failures reach the
		// caller.
		try
		{
			var pageHtml = await _httpClient.GetStringAsync( watchUrl, cancellationToken );
			return ExtractTitle( pageHtml );
		}
		catch( HttpRequestException )
		{
			return null; // Offline or the page is unreachable; the caller falls back to the URL.
		}
	}

	/// <summary>
	/// Gives (null, null) after all attempts fail, waiting at most 7 × 500 ms between them. A
	/// failed fetch is not caught here, so it ends the loop by throwing.
	/// </summary>
	public static async Task<(string? HlsManifestUrl, string? Title)> TryGetHlsManifest( string watchUrl, IResolverLog? logger = null, CancellationToken cancellationToken = default )
	{
		var isLive = false;

		// The manifest is not in every response of the watch page, so the page is fetched again
		// rather than giving up on the first read.
		for( var attempt = 1; attempt <= WatchPageAttempts; attempt++ )
		{
			var pageHtml = await _httpClient.GetStringAsync( watchUrl, cancellationToken );

			var hlsManifestUrl = ExtractM3u8Uri( pageHtml );
			if( hlsManifestUrl != null )
			{
				logger?.Info( "Found the YouTube HLS manifest on attempt {0} of {1}", attempt, WatchPageAttempts );
				return ( hlsManifestUrl, ExtractTitle( pageHtml ) );
			}

			// Accumulates across attempts and only chooses which warning is logged below.
			isLive |= pageHtml.Contains( LiveContentMarker );

			// No delay after the final attempt, since nothing follows it.
			if( attempt < WatchPageAttempts )
			{
				await Task.Delay( WatchPageRetryDelay, cancellationToken );
			}
		}

		if( isLive )
		{
			logger?.Warning( "YouTube served no HLS manifest for this LIVE video in {0} attempts, so it cannot be played: {1}", WatchPageAttempts, watchUrl );
		}
		else
		{
			logger?.Warning( "No HLS manifest in the YouTube page after {0} attempts and it does not report itself as live: {1}", WatchPageAttempts, watchUrl );
		}

		return ( null, null );
	}

	public static string? ExtractTitle( string? html )
	{
		if( string.IsNullOrEmpty( html ) )
		{
			return null;
		}

		// Lazy and whitespace-trimmed, so "<title> Foo </title>" yields "Foo". The text is
		// returned as written, entities included.
		var titleMatch = Regex.Match( html, @"<title>\s*(.*?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline );
		return titleMatch.Success ? titleMatch.Groups[ 1 ].Value : null;
	}

	public static string? ExtractM3u8Uri( string text )
	{
		var extensionIndex = ".m3u8";
		var indexOfM3u8Extension = text.IndexOf( extensionIndex );
		if( indexOfM3u8Extension == -1 )
		{
			return null;
		}

		var uriStart = text.LastIndexOf( @"https://", indexOfM3u8Extension );
		if( uriStart == -1 )
		{
			return null;
		}
		
		var count = indexOfM3u8Extension - uriStart + extensionIndex.Length;
		return text.Substring( uriStart, count );
	}

	public static async Task<List<M3U8Parser.Tags.MultivariantPlaylist.StreamInf>?> GetYtStreams( string url, IResolverLog logger, CancellationToken cancellationToken = default )
	{
		logger.Info( "Get playlist m3u8 from {0}", url );
		var (m3u8Path, title) = await TryGetHlsManifest( url, logger, cancellationToken );
		if( m3u8Path == null )
		{
			// An empty list, not null, when no manifest was found.
			return new List<M3U8Parser.Tags.MultivariantPlaylist.StreamInf>();
		}

		// The title is only used in the log line below.
		title ??= "New Video Source";

		logger.Info( "Got m3u8 path and title ({0}), loading stream list", title );
		var playlistText = await _httpClient.GetStringAsync( m3u8Path, cancellationToken );
		var playlist = M3U8Parser.MasterPlaylist.LoadFromText( playlistText );
		return playlist.Streams;
	}

	public static async Task<List<YtVideo>> GetYoutubeLiveVidoesFromChannel( string channelId, IResolverLog logger )
	{
		var streamsTabUrl = $"{BaseUri}/c/{channelId}/streams";

		var videos = new List<YtVideo>();

		logger.Info( "Loading channel streams from {0}", streamsTabUrl );
		var response = await _httpClient.GetStringAsync( streamsTabUrl );
		// Throws when the page holds no ytInitialData assignment.
		var downloadedData = JsonNode.Parse( ExtractYtInitialDataFromChannelHtml( response ) );
		var liveStreamsTab = FindLiveVidoesTab( downloadedData );
		var contents = liveStreamsTab?[ "tabRenderer" ]?[ "content" ]?[ "richGridRenderer" ]?[ "contents" ];
		if( contents == null )
		{
			return videos;
		}

		foreach( var stream in contents.AsArray() )
		{
			var video = stream?[ "richItemRenderer" ]?[ "content" ]?[ "videoRenderer" ];
			if( video != null )
			{
				var videoId = video[ "videoId" ]?.ToString();
				var titleRuns = video[ "title" ]?[ "runs" ]?.AsArray();
				// Items whose title has no runs are skipped.
				if( titleRuns == null || titleRuns.Count == 0 )
				{
					continue;
				}

				var title = titleRuns[ 0 ]?[ "text" ]?.ToString();
				if( !string.IsNullOrEmpty( videoId ) && !string.IsNullOrEmpty( title ) )
				{
					var isLive = false;

					// A video without thumbnailOverlays is never added, even if it is live.
					if(video[ "thumbnailOverlays" ] is { } thumbnailOverlays)
					{
						var badgeRanges = thumbnailOverlays.AsArray();
						foreach( var range in badgeRanges )
						{
							var t = range?[ "thumbnailOverlayTimeStatusRenderer" ]?[ "style" ]?.ToString();
							// Any overlay style containing "LIVE" marks the video as live.
							if(t?.Contains("LIVE") ?? false)
								isLive = true;
						}

						var url = $"{BaseUri}/watch?v={videoId}";
						if( isLive )
						{
							videos.Add( new YtVideo( url, title ) );
						}
					}
				}
			}
		}

		return videos;
	}

	public static string ExtractYtInitialDataFromChannelHtml( string channelHtml )
	{
		// The lazy capture ends at the first "}" that is followed by ";", or by "\");", so it
		// yields just the JSON object.
		var match = Regex.Match( channelHtml, @"var ytInitialData\s*=\s*(.+?})(?:""\))?;", RegexOptions.Singleline );
		if( !match.Success )
		{
			// The exception message carries the whole page.
			throw new Exception( channelHtml );
		}

		return match.Groups[ 1 ].Value;
	}

	private static JsonNode? FindLiveVidoesTab( JsonNode? documentNode )
	{
		// Goes through Root, so any node of the parsed document leads to the same tab list.
		var tabs = documentNode?.Root?[ "contents" ]?[ "twoColumnBrowseResultsRenderer" ]?[ "tabs" ];
		if( tabs == null )
		{
			return null;
		}

		foreach( var tab in tabs.AsArray() )
		{
			// The first tab whose URL contains "streams" wins.
			var url = tab?[ "tabRenderer" ]?[ "endpoint" ]?[ "commandMetadata" ]?[ "webCommandMetadata" ]?[ "url" ]?.ToString();
			if( url != null && url.Contains( "streams" ) )
			{
				return tab;
			}
		}

		return null;
	}
}
