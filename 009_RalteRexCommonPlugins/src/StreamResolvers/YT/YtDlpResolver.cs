using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RalteRex.Common.Helpers;
using RalteRex.Common.Plugin;

namespace RalteRex.CommonPlugins.StreamResolvers.YT;

/// <summary>
/// Resolves video sites through the <c>yt-dlp</c> extractor, reading the metadata it writes as
/// JSON so there is no shell quoting or output parsing involved.
/// </summary>
/// <remarks>
/// The executable is taken from the system <c>PATH</c> rather than shipped with the plugin, so an
/// already-installed yt-dlp is picked up (and kept up to date) independently of the build. The
/// resolver reports itself unavailable when it is not there.
/// </remarks>
public sealed class YtDlpResolver : IStreamSourceResolver
{
	private const string YtDlpExe = "yt-dlp.exe";

	/// <summary>
	/// Generous enough for a healthy extraction — yt-dlp normally answers in a few seconds — and
	/// short enough that a wedged process cannot hold a grid cell hostage.
	/// </summary>
	private static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(45);

	public string Key => "youtube-yt-dlp";
	public string Name => "YouTube (yt-dlp)";
	public int Priority => 100;
	/// <summary>
	/// Looked up on every read, so installing or removing yt-dlp while the wall runs takes effect
	/// without a restart.
	/// </summary>
	public bool IsAvailable => EnvHelper.FindOnPath(YtDlpExe) is not null;

	public bool CanResolve( string cameraPath ) =>
		cameraPath.Contains( "youtube.com", StringComparison.OrdinalIgnoreCase ) ||
		cameraPath.Contains( "youtu.be", StringComparison.OrdinalIgnoreCase );

	public async Task<StreamSource?> Resolve( string cameraPath, IResolverLog log, CancellationToken cancellationToken )
	{
		// Searched again rather than trusting IsAvailable, so yt-dlp vanishing between the
		// availability check and this call yields null instead of a failed start.
		var exe = EnvHelper.FindOnPath( YtDlpExe );
		if( exe is null )
		{
			return null;
		}

		log.Info( "Resolving {0} with yt-dlp ({1})", cameraPath, exe );

		var json = await RunYtDlp( exe, cameraPath, log, cancellationToken );
		return json is null ? null : ParseSource( json, cameraPath, log );
	}

	private static async Task<string?> RunYtDlp( string exePath, string cameraPath, IResolverLog log, CancellationToken cancellationToken )
	{
		var info = new ProcessStartInfo
		{
			FileName = exePath,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding = Encoding.UTF8,
		};
		// The video URL is a discrete argument after "--" rather than part of a command line, so
		// nothing in it can be re-read as a yt-dlp flag or a shell metacharacter.
		info.ArgumentList.Add( "--no-warnings" );
		// Makes a watch URL that also names a list resolve to that one video, and write a single
		// JSON object to stdout without downloading.
		info.ArgumentList.Add( "--no-playlist" );
		info.ArgumentList.Add( "--dump-single-json" );
		info.ArgumentList.Add( "--" );
		info.ArgumentList.Add( cameraPath );

		using var process = new Process { StartInfo = info };
		if( !process.Start() )
		{
			log.Warning( "yt-dlp could not be started" );
			return null;
		}

		// Drain both streams concurrently: reading one to completion first can deadlock once
		// the other's buffer fills.
		var stdoutTask = process.StandardOutput.ReadToEndAsync( cancellationToken );
		var stderrTask = process.StandardError.ReadToEndAsync( cancellationToken );

		// Fires on either the caller's token or the 45-second limit; the filters on the catches
		// below tell the two apart.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
		timeout.CancelAfter( ResolveTimeout );
		try
		{
			await process.WaitForExitAsync( timeout.Token );
		}
		catch( OperationCanceledException ) when( !cancellationToken.IsCancellationRequested )
		{
			// It ran out of time, not out of the caller, so give up on this attempt, but do not
			// throw.
			TryKill( process, log );
			log.Warning( "yt-dlp did not finish within {0:g}; giving up on this attempt", ResolveTimeout );
			return null;
		}
		catch( OperationCanceledException )
		{
			// The caller cancelled us, so stop the process and let the cancellation reach the
			// layer above.
			TryKill( process, log );
			throw;
		}

		// Awaited only after the process has exited, when both pipes are closed and the reads can
		// finish.
		var stdout = await stdoutTask;
		var stderr = await stderrTask;

		if( process.ExitCode != 0 )
		{
			log.Warning( "yt-dlp exited with {0}: {1}", process.ExitCode, FirstLine( stderr ) ?? "(no error output)" );
			return null;
		}

		if( string.IsNullOrWhiteSpace( stdout ) )
		{
			log.Warning( "yt-dlp produced no metadata for {0}", cameraPath );
			return null;
		}

		return stdout;
	}

	private static StreamSource? ParseSource( string json, string cameraPath, IResolverLog log )
	{
		JsonDocument document;
		try
		{
			document = JsonDocument.Parse( json );
		}
		catch( JsonException ex )
		{
			log.Warning( "Could not read yt-dlp's metadata for {0}: {1}", cameraPath, ex.Message );
			return null;
		}

		// GetString copies the values out, so the StreamSource returned below holds nothing from
		// the document disposed here.
		using( document )
		{
			var root = document.RootElement;
			var title = GetString( root, "title" );
			var isLive = root.TryGetProperty( "is_live", out var live ) && live.ValueKind == JsonValueKind.True;

			// Prefer the extractor's own HLS playlist over a handpicked format URL: it carries
			// all the renditions, where a single format URL is effectively one bitrate.
			var (manifestUrl, directUrl) = PickUrls( root );
			if( manifestUrl is not null )
			{
				log.Info( "yt-dlp resolved {0} to an HLS multivariant playlist{1}{2}", cameraPath, isLive ? " (live)" : "", title is null ? string.Empty : " - " + title );
				return new StreamSource( manifestUrl, StreamSourceKind.HlsMultivariantPlaylist, title );
			}

			if( directUrl is not null )
			{
				// A single format URL can still be an HLS playlist; any ".m3u8" in it, query
				// included, marks it as one.
				var kind = directUrl.Contains( ".m3u8", StringComparison.OrdinalIgnoreCase ) ? StreamSourceKind.HlsMultivariantPlaylist : StreamSourceKind.Direct;
				log.Info( "yt-dlp resolved {0} to a single {1} stream{2}", cameraPath, kind, title is null ? string.Empty : " - " + title );
				return new StreamSource( directUrl, kind, title );
			}

			log.Warning( "yt-dlp returned no playable format for {0}", cameraPath );
			return null;
		}
	}

	/// <summary>
	/// Takes an HLS master playlist from the format list, if there is one, and otherwise the
	/// single highest-bitrate format URL. A video format with no bitrate at all is used only as a
	/// last resort, behind anything that reports one.
	/// </summary>
	private static (string? ManifestUrl, string? DirectUrl) PickUrls( JsonElement root )
	{
		if( !root.TryGetProperty( "formats", out var formats ) || formats.ValueKind != JsonValueKind.Array )
		{
			// With no formats array, the top-level fields are used as they are; either or both may
			// be null.
			return (GetString( root, "manifest_url" ), GetString( root, "url" ));
		}

		string? manifest = null;
		string? best = null;
		// Starts below zero so a format reporting no bitrate (rate 0) can still be picked, while
		// any positive rate replaces it. Ties keep the earlier format: rates 0, 1500, 1500 pick
		// the second.
		var bestRate = double.NegativeInfinity;

		foreach( var format in formats.EnumerateArray() )
		{
			var vcodec = GetString( format, "vcodec" );
			if( vcodec is null || vcodec == "none" )
			{
				continue; // An audio-only format is not something the video roll can play.
			}

			// Only the first video format that carries a manifest_url counts; later ones are
			// ignored.
			manifest ??= GetString( format, "manifest_url" );

			var url = GetString( format, "url" );
			if( url is null )
			{
				continue;
			}

			// tbr is preferred over vbr; with neither, the rate is 0.
			var rate = GetDouble( format, "tbr" ) ?? GetDouble( format, "vbr" ) ?? 0;
			if( rate > bestRate )
			{
				bestRate = rate;
				best = url;
			}
		}

		return (manifest, best);
	}

	private static string? GetString( JsonElement element, string property ) =>
		element.TryGetProperty( property, out var value ) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	private static double? GetDouble( JsonElement element, string property ) =>
		element.TryGetProperty( property, out var value ) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

	/// <summary>
	/// The process can exit between the check and Kill, which then throws; the error is only logged
	/// so the timeout and cancellation paths still finish. The whole tree is stopped, including
	/// anything yt-dlp started.
	/// </summary>
	private static void TryKill( Process process, IResolverLog log )
	{
		try
		{
			if( !process.HasExited )
			{
				process.Kill( entireProcessTree: true );
			}
		}
		catch( Exception ex )
		{
			log.Warning( "Could not stop the yt-dlp process: {0}", ex.Message );
		}
	}

	/// <summary>
	/// Lines are trimmed, so CRLF output works too; text that is blank throughout gives null, and
	/// the caller then shows a placeholder.
	/// </summary>
	private static string? FirstLine( string text ) =>
		text.Split( '\n' ).Select( l => l.Trim() ).FirstOrDefault( l => l.Length > 0 ) is { Length: > 0 } line ? line : null;
}
