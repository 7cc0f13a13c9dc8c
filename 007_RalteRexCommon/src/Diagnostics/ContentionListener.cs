using System;
using System.Diagnostics.Tracing;
using System.Threading;
using NLog;

namespace RalteRex.Common.Diagnostics;

/// <summary>
/// Reports .NET lock contention to the log: every monitor or lock wait that ends up blocked longer than
/// <see cref="ReportThreshold"/> is logged as a warning. Waits on locks that are held momentarily - which happens
/// constantly and is normal - are ignored, so the log stays quiet.
///
/// How it works: the runtime event source reports a contention-stop event carrying the wait duration in
/// nanoseconds. Only the wait time and the waiting OS thread are known, so this is a wait-time detector,
/// not an attribution one.
/// </summary>
public sealed class ContentionListener : EventListener
{
    private const string RuntimeProviderName = "Microsoft-Windows-DotNETRuntime";
    private const EventKeywords ContentionKeyword = (EventKeywords)0x4000; // CLRContentionKeyword
    private const int DurationNsPayloadIndex = 2; // payload: { ContentionFlags, ClrInstanceID, DurationNs }

    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>Waits whose total contention time is below this are ignored. Default 1 second.</summary>
    public static TimeSpan ReportThreshold { get; set; } = TimeSpan.FromMilliseconds(1000);
    /// <summary>Number of contended waits at or above <see cref="ReportThreshold"/> that were logged.</summary>
    public static long ReportedCount => Interlocked.Read(ref _reported);
    private static long _reported;

    /// <summary>Number of contended waits below the threshold that were ignored.</summary>
    public static long BelowThresholdCount => Interlocked.Read(ref _suppressed);
    private static long _suppressed;

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        // Enables only the contention keyword on the runtime provider; other event sources are
        // left alone.
        if (eventSource.Name == RuntimeProviderName)
            EnableEvents(eventSource, EventLevel.Informational, ContentionKeyword);
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        if (eventData.EventName != "ContentionStop")
            return;

        var payload = eventData.Payload;
        if (payload is null || payload.Count <= DurationNsPayloadIndex)
            return;

        // A duration of any type other than double drops the event without touching either
        // counter.
        if (payload[DurationNsPayloadIndex] is not double durationNs)
            return;

        // Nanoseconds divided by 1,000,000 give milliseconds: 1,500,000,000 ns becomes 1500 ms,
        // which is reported at the default 1 s threshold.
        var duration = TimeSpan.FromMilliseconds(durationNs / 1_000_000.0);
        // A wait exactly equal to the threshold is reported; only shorter ones are suppressed.
        if (duration < ReportThreshold)
        {
            // Interlocked keeps the counters exact when events arrive on several threads at once.
            Interlocked.Increment(ref _suppressed);
            return;
        }

        Interlocked.Increment(ref _reported);
        _logger.Warn("Lock contention: a thread was blocked for {0:F0} ms (OS thread {1})",
            duration.TotalMilliseconds, eventData.OSThreadId);
    }
}
