using RalteRex.Gstreamer.Helpers;

namespace RalteRex.Gstreamer.DvrRecording;

/// <summary>
/// One recorder's segment folder under the cleanup service: the segments found there when it was
/// registered plus those recorded since, handed out for deletion once they end more than the
/// retention time ago.
/// </summary>
public sealed class DvrCleanupRegistration : IDisposable
{
    private readonly object _lock = new();
    private readonly List<TsFile> _files;
    private readonly TimeSpan _retention;

    internal DvrCleanupRegistration(string segmentDir, TimeSpan segmentDuration, TimeSpan retention, GstStreamEventSource eventSource)
    {
        SegmentDir = segmentDir;
        EventSource = eventSource;
        _retention = retention;
        // Leftovers of earlier runs are tracked too, so the first pass removes the expired ones.
        _files = DvrRecorderHelper.ListTsFiles(segmentDir, segmentDuration);
    }

    public string SegmentDir { get; }

    public GstStreamEventSource EventSource { get; }

    internal void TrackFile(TsFile file)
    {
        lock (_lock)
            _files.Add(file);
    }

    /// <summary>
    /// Removes and returns the tracked segments that ended before now minus the retention time.
    /// </summary>
    internal List<TsFile> TakeExpiredFiles()
    {
        var cutoff = DateTime.Now - _retention;
        lock (_lock)
        {
            var expired = _files.Where(f => f.EndTime < cutoff).ToList();
            _files.RemoveAll(f => f.EndTime < cutoff);
            return expired;
        }
    }

    public void Dispose() => DvrSegmentCleanupService.Instance.Unregister(this);
}
