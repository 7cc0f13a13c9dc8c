using System.Globalization;
using RalteRex.Common.Logging;

namespace RalteRex.Gui.Logging;

/// <summary>
/// Reads the session log file for records that were logged before a cutoff, so the history
/// and the live events never overlap.
/// </summary>
internal static class LogHistoryFile
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    // NLog line format: "dd-MM-yy HH:mm:ss.fff [Level] message".
    private static readonly System.Text.RegularExpressions.Regex LineStart =
        new(@"^(\d\d-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}) \[(\w+)\] (.*)$", System.Text.RegularExpressions.RegexOptions.Compiled);

    // Camera tag from the "(Name) message" prefix.
    private static readonly System.Text.RegularExpressions.Regex CameraPrefix =
        new(@"^\((.+?)\) ", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>How much of a very large log file to read, counted from its end.</summary>
    private const long MaxBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Parses records logged strictly before <paramref name="before"/>, keeping those
    /// <paramref name="accept"/> returns true for, in file order.
    /// </summary>
    public static List<LogRecord> ReadBefore(DateTime before, Func<LogRecord, bool> accept)
    {
        var result = new List<LogRecord>();
        var path = GetSessionLogPath();
        if (path == null || !File.Exists(path)) return result;

        try
        {
            // ReadWrite sharing: the logger holds the file open for the whole session.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Set only when the read starts mid-file, because the seek can land inside a line.
            var skipFirsLine = false;
            if (stream.Length > MaxBytes)
            {
                // Only the last MaxBytes (32 MiB) are read, so the earliest records of a very long
                // session never reach the history.
                stream.Seek(-MaxBytes, SeekOrigin.End);
                skipFirsLine = true;                // first line is almost certainly a partial one
            }
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            if (skipFirsLine) reader.ReadLine();

            (DateTime timestamp, NLog.LogLevel level, string content, string? camera, System.Text.StringBuilder? exception)? pending = null;

            void Flush()
            {
                if (pending is not { } p) return;
                pending = null;
                // -1 serves as the sequence value for records read from the file; trailing
                // newlines are trimmed off the exception text.
                var record = new LogRecord(-1, p.timestamp, p.level, p.content, p.camera, p.exception?.ToString().TrimEnd());
                if (accept(record)) result.Add(record);
            }

            // Lines that match no header and come before the first header are dropped, because
            // pending is still null.
            while (reader.ReadLine() is { } line)
            {
                var match = LineStart.Match(line);
                if (match.Success)
                {
                    Flush();
                    // A header whose timestamp fails to parse drops its own lines too: pending was
                    // already flushed and stays null, so its continuations are skipped.
                    if (!DateTime.TryParseExact(match.Groups[1].Value, "dd-MM-yy HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp)) continue;
                    // The file is written in time order, so reading stops at the first record at
                    // or after the cutoff, and that record is never flushed.
                    if (timestamp >= before) break;     // past the cutoff — live events take over
                    var message = match.Groups[3].Value;
                    // The whole message is kept, camera prefix included; the camera name is only
                    // pulled out for filtering.
                    var cameraMatch = CameraPrefix.Match(message);
                    pending = (timestamp, ParseLevel(match.Groups[2].Value), message,
                        cameraMatch.Success ? cameraMatch.Groups[1].Value : null, null);
                }
                else if (pending is { } p)
                {
                    // The "EXCEPTION:" marker line is left out and only the lines after it are
                    // kept.
                    if (line.StartsWith("EXCEPTION:", StringComparison.Ordinal)) continue;
                    (p.exception ??= new System.Text.StringBuilder()).AppendLine(line);
                    // pending is a nullable value tuple and p is a copy, so the changed copy has
                    // to be stored back.
                    pending = p;
                }
            }
            // Emits the last record when the file ends before any line past the cutoff.
            Flush();
        }
        catch (Exception e)
        {
            // Read errors are logged and whatever was parsed before the failure is still returned.
            _logger.Warn(e, "Could not read log history from {0}", path);
        }
        return result;
    }

    /// <summary>
    /// Unknown level names fall back to Info rather than failing the line.
    /// </summary>
    private static NLog.LogLevel ParseLevel(string level) => level switch
    {
        "TRACE" => NLog.LogLevel.Trace,
        "DEBUG" => NLog.LogLevel.Debug,
        "INFO" => NLog.LogLevel.Info,
        "WARN" => NLog.LogLevel.Warn,
        "ERROR" => NLog.LogLevel.Error,
        "FATAL" => NLog.LogLevel.Fatal,
        _ => NLog.LogLevel.Info
    };
    private static string? GetSessionLogPath()
    {
        // The target may be wrapped (for instance async), so the inner FileTarget is unwrapped
        // before the path is read.
        var target = NLog.LogManager.Configuration?.FindTargetByName("file");
        if (target is NLog.Targets.Wrappers.WrapperTargetBase wrapper) target = wrapper.WrappedTarget;
        return target is NLog.Targets.FileTarget fileTarget
            ? fileTarget.FileName?.Render(NLog.LogEventInfo.CreateNullEvent())
            : null;
    }
}
