namespace RalteRex.Gui.PackageManager;

using System.Collections.Concurrent;
using System.Formats.Tar;
using System.Net.Http;
using System.Security.Cryptography;
using ZstdSharp;

public class PackageDownloader
{
	// No overall timeout: large model downloads on slow links must not be cancelled prematurely;
	// callers cancel through the CancellationToken.
	private static readonly HttpClient _httpClient = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
	private static readonly ConcurrentDictionary<string, Task> _ongoingDownloads = new();

	/// Downloads the zstd-compressed tar archive at url, verifies its SHA-256 and installs it into
	/// destinationDirectory, replacing what was there. A download already running for the same url is
	/// awaited instead of being started again.
	public async Task DownloadAndInstallAsync(
		string url,
		string expectedSha256,
		string destinationDirectory,
		IProgress<PackageProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		// This check and TryAdd below are not atomic; when two callers race, the loser of TryAdd
		// awaits the winner's task.
		if (_ongoingDownloads.TryGetValue(url, out var existingTask))
		{
			// Already in progress; await its completion rather than starting a duplicate download.
			await existingTask;
			return;
		}

		// The task is started before TryAdd, so a losing racer's own install also runs alongside
		// the winner's.
		var task = InstallAsync(url, expectedSha256, destinationDirectory, progress, cancellationToken);

		if (!_ongoingDownloads.TryAdd(url, task))
		{
			await _ongoingDownloads[url];
			return;
		}

		try
		{
			await task;
		}
		finally
		{
			// TryRemove ignores a missing key.
			_ongoingDownloads.TryRemove(url, out _);
		}
	}

	// Downloads into the sibling staging dir and swaps it over the destination only once the whole archive arrived
	// and the download's hash matched, so a failed/cancelled download can neither leave a half-extracted destination
	// nor destroy a previously working install.
	// A leftover staging dir from a killed run is removed when the next install runs.
	private static async Task InstallAsync(
		string url,
		string expectedSha256,
		string destinationDirectory,
		IProgress<PackageProgress>? progress,
		CancellationToken cancellationToken)
	{
		var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDirectory));
		// Staging sits beside the destination so the final Directory.Move stays on the same
		// volume.
		var staging = destination + ".partial";

		if (Directory.Exists(staging))
			Directory.Delete(staging, true);

		Directory.CreateDirectory(staging);

		try
		{
			using var response = await _httpClient.GetAsync(
				url,
				HttpCompletionOption.ResponseHeadersRead,
				cancellationToken);

			response.EnsureSuccessStatusCode();

			// Without a Content-Length no percentages are reported.
			var totalBytes = response.Content.Headers.ContentLength ?? -1L;

			await using var network = await response.Content.ReadAsStreamAsync(cancellationToken);
			await using var hashing = new HashingReadStream(
				network,
				totalBytes,
				new ProgressState(progress, PackageObtainStage.Downloading));

			// Extract the archive while reading so the whole compressed stream is consumed, which is when the hash is complete.
			await using (var zstd = new DecompressionStream(hashing))
			{
				await TarFile.ExtractToDirectoryAsync(zstd, staging, overwriteFiles: true, cancellationToken);
			}

			// Some formats terminate earlier; drain what remains so the SHA covers the whole file.
			await hashing.DrainAsync(cancellationToken);

			var actualSha = hashing.Sha256Hex();

			if (!string.Equals(actualSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException(
					$"{url} is not the expected file (SHA-256 {actualSha}, expected {expectedSha256}) - refusing to install it");
			}

			// The old install is deleted only after the hash matched; between this delete and the
			// move neither copy is present.
			if (Directory.Exists(destination))
				Directory.Delete(destination, true);

			Directory.Move(staging, destination);
			progress?.Report(new PackageProgress { Stage = PackageObtainStage.Completed, ProgressPercent = 100 });
		}
		finally
		{
			if (Directory.Exists(staging))
			{
				try { Directory.Delete(staging, true); }
				catch (IOException) { } // best effort cleanup; next install removes a leftover
				catch (UnauthorizedAccessException) { }
			}
		}
	}

	private sealed class HashingReadStream : Stream
	{
		private Stream _inner;
		private long _totalBytes;
		private ProgressState _progress;
		private readonly IncrementalHash _sha;
		private long _read;

		public HashingReadStream(Stream inner, long totalBytes, ProgressState progress)
		{
			_inner = inner;
			_totalBytes = totalBytes;
			_progress = progress;
			_sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		}

		public string Sha256Hex() => Convert.ToHexStringLower(_sha.GetHashAndReset());

		public async Task DrainAsync(CancellationToken cancellationToken)
		{
			var buffer = new byte[81920];
			while (await ReadAsync(buffer.AsMemory(), cancellationToken) > 0) { }
		}

		public override int Read(byte[] buffer, int offset, int count) =>
			Read(buffer.AsSpan(offset, count));

		public override int Read(Span<byte> buffer)
		{
			var read = _inner.Read(buffer);
			// Only the bytes actually read are hashed, so a short read never adds stale buffer
			// contents.
			Account(buffer[..read]);
			return read;
		}

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
			ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
		{
			var read = await _inner.ReadAsync(buffer, cancellationToken);
			Account(buffer.Span[..read]);
			return read;
		}

		private void Account(ReadOnlySpan<byte> data)
		{
			if (data.IsEmpty)
				return;

			_sha.AppendData(data);
			_read += data.Length;

			if (_totalBytes > 0)
				_progress.ReportPercent((int)(_read * 100 / _totalBytes));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_sha.Dispose();

			base.Dispose(disposing);
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get => _read;
			set => throw new NotSupportedException();
		}

		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}

public class PackageProgress
{
	public PackageObtainStage Stage { get; set; }
	public int ProgressPercent { get; set; }
}

public class ProgressState
{
	private readonly IProgress<PackageProgress>? _progress;
	private readonly PackageObtainStage _stage;
	private int _lastPercent = -1;

	public ProgressState(IProgress<PackageProgress>? progress, PackageObtainStage stage)
	{
		_progress = progress;
		_stage = stage;
	}

	public void ReportPercent(int percent)
	{
		// Values are clamped to 0-100, so a body longer than Content-Length still reports at most
		// 100.
		percent = Math.Clamp(percent, 0, 100);
		if (percent != _lastPercent)
		{
			_lastPercent = percent;
			_progress?.Report(new PackageProgress { Stage = _stage, ProgressPercent = percent });
		}
	}
}
