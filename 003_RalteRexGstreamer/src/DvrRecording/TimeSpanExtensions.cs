/*
 * Finds DVR TS segments whose time ranges overlap a requested wall-clock window and re-encodes
 * them into one MP4 clip, returning the clip's real start time. TsFile takes a segment's start
 * from its file name and derives its end from a fixed segment length. TsVideoExtractor filters and
 * orders the segments, turns the window into an offset and length relative to the first segment,
 * and runs RemuxPlayback, retrying once if the encoder was disabled during the attempt. Each
 * failure along the way is logged and yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gst;
using RalteRex.Common;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Playbacks;
using NLog;

namespace RalteRex.Gstreamer.DvrRecording;

internal class TsFile
{
    public TsFile(string fileName, DateTime startTime, TimeSpan duration)
    {
        FileName = fileName;
        StartTime = startTime;
        EndTime = startTime + duration;
    }

    public string FileName { get; }

    public DateTime StartTime { get; }
    public DateTime EndTime { get; }

    /// <summary>
    /// Both ends are inclusive, so a segment ending exactly at from, or starting exactly at to,
    /// still counts as overlapping.
    /// </summary>
    public bool Overlaps(DateTime from, DateTime to)
        => StartTime <= to && EndTime >= from;

    /// <summary>
    /// Returns false, with tsFile null, if the name lacks the "seg_" prefix or the rest does not
    /// match the exact format; the time is read as local time, and the duration comes from the
    /// caller because the name does not hold it.
    /// </summary>
    public static bool Parse(string filePath, TimeSpan duration, out TsFile? tsFile)
    {
        tsFile = null;

        var fileName = Path.GetFileNameWithoutExtension(filePath);
        if (!fileName.StartsWith("seg_"))
            return false;

        var dtStr = fileName["seg_".Length..];

        if (!DateTime.TryParseExact(dtStr,
                "dd.MM.yyyy HH꞉mm꞉ss.fff",
                null,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var startTime))
            return false;

        tsFile = new TsFile(filePath, startTime, duration);
        return true;
    }
}

public class TsVideoExtractor
{
    private readonly TimeSpan _segmentDuration;
    
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    public TsVideoExtractor(TimeSpan segmentDuration)
    {
        _segmentDuration = segmentDuration;
    }

    /// <summary>
    /// Returns null when the folder is missing, no segment overlaps, the window ends before the
    /// first used segment starts, or the remux throws; otherwise it returns the wall-clock time of
    /// the first kept frame.
    /// </summary>
    public async Task<DateTime?> ExtractClipAsync(string cameraDvrDir, DateTime from, DateTime to, string outputFile)
    {
        if (!Directory.Exists(cameraDvrDir))
        {
            _logger.Error("ExtractClipAsync: dvr dir does not exist: {0}", cameraDvrDir);

            return default;
        }

        var files = DvrRecorderHelper.ListTsFiles(cameraDvrDir, _segmentDuration);
        if (files.Count == 0)
        {
            _logger.Error("ExtractClipAsync: no segments for [{0:HH:mm:ss} - {1:HH:mm:ss}]", from, to);
            return default;
        }

        var relevantFiles = files
            .Where(f => f.Overlaps(from, to))
            .OrderBy(f => f.StartTime)
            .ToList();

        foreach (var tsFile in relevantFiles)
        {
            _logger.Info("Extracting video from segment {0} [{1:HH:mm:ss} - {2:HH:mm:ss}] overlapping with requested clip [{3:HH:mm:ss} - {4:HH:mm:ss}]",
                Path.GetFileName(tsFile.FileName), tsFile.StartTime, tsFile.EndTime, from, to);
        }
        
        if (relevantFiles.Count == 0)
        {
            _logger.Error("ExtractClipAsync: no overlapping segments for [{0:HH:mm:ss} - {1:HH:mm:ss}]", from, to);

            _logger.Error("Available segments:");
            // Lists the five newest segments in ascending order to show what was on disk.
            foreach (var tsFile in files.OrderByDescending(f => f.StartTime).Take(5).OrderBy(f => f.StartTime))
            {
                _logger.Error("  {0} [{1:HH:mm:ss} - {2:HH:mm:ss}]", Path.GetFileName(tsFile.FileName), tsFile.StartTime, tsFile.EndTime);
            }
            
            return default;
        }

        try
        {
            var inputTsFiles = relevantFiles.Select(f => f.FileName).ToList();

            _logger.Info("Starting clip extraction to {0} from segments", outputFile);

            // files arrive sorted by start ascending (OrderBy above).
            var firstTs = relevantFiles.First().StartTime;
            // Example: segments start at 10:00:00 and 10:00:10, and from is 10:00:04 with to at
            // 10:00:15; then clipStart is 10:00:04, position 4 s and duration 11 s, so
            // RemuxPlayback cuts its end at 15 s after the composition start, which matches to.
            var clipStart = from < firstTs ? firstTs : from;
            var duration = to - clipStart;
            var position = clipStart - firstTs;
            
            if (duration <= TimeSpan.Zero)
            {
                _logger.Error("ExtractClipAsync: nothing recorded in [{0:HH:mm:ss} - {1:HH:mm:ss}]", from, to);
                return default;
            }
            
            // The head trim drops frames up to `position` from the start of the
            // first segment and reports where the clip really begins.
            var headOffset = await RunRemuxAsync(inputTsFiles, outputFile, position, duration);
            
            // firstTs is the start of the earliest segment used, so adding the
            // actual head offset gives the clip's real start time.
            var clipStartTs = firstTs + headOffset.GetValueOrDefault(position);
            
            _logger.Info("Clip extracted: {0} ({1:F1} MB), starts at {2:HH:mm:ss.fff} (asked {3:HH:mm:ss.fff}, {4:F0} ms later)",
                outputFile, new FileInfo(outputFile).Length / 1048576.0,
                clipStartTs, clipStart, (clipStartTs - clipStart).TotalMilliseconds);
            
            return clipStartTs;

        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to extract clip");
            return default;
        }
    }

    /// <summary>
    /// Retries only if EncoderFactory.DisabledGeneration changed during the first attempt; any
    /// other failure, and any failure on the retry, reaches the caller's catch.
    /// </summary>
    private static async Task<TimeSpan?> RunRemuxAsync(List<string> inputTsFiles, string outputFile, TimeSpan offset, TimeSpan duration)
    {
        var generationBefore = EncoderFactory.DisabledGeneration;
        try
        {
            return await RunRemuxOnceAsync(inputTsFiles, outputFile, offset, duration);
        }
        catch (Exception ex) when (EncoderFactory.DisabledGeneration != generationBefore)
        {
            // a hardware encoder died mid-remux and was marked broken, making the
            // fallback the preferred encoder on every later pipeline
            _logger.Warn(ex, "Clip extraction failed on the encoder; retrying with the fallback encoder");
        }

        return await RunRemuxOnceAsync(inputTsFiles, outputFile, offset, duration);
    }

    /// <summary>
    /// Disposal at the end of this method tears down the pipeline whether Completed resolves or
    /// faults; the head offset is null if no video frame passed the head trim.
    /// </summary>
    private static async Task<TimeSpan?> RunRemuxOnceAsync(List<string> inputTsFiles, string outputFile, TimeSpan offset, TimeSpan duration)
    {
        await using var remuxPlayback = new RemuxPlayback(inputTsFiles, outputFile, offset, duration);
        await remuxPlayback.Start();
        await remuxPlayback.Completed;

        return remuxPlayback.ActualHeadOffset;
    }
}
