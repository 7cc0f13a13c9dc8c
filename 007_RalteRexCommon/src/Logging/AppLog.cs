using System.Threading;
using NLog;

namespace RalteRex.Common.Logging;

/// <summary>
/// Entry point for the in-app log tail. Call <see cref="Attach"/> once, as early in Main
/// as is convenient; after that every NLog write in the process at or above the minimum
/// level lands in <see cref="Buffer"/>. The buffer holds formatted strings for the last
/// ten thousand records.
/// </summary>
public static class AppLog
{
    /// <summary>All lines the ring still holds; sequence numbers let viewers poll incrementally.</summary>
    public static LogRingBuffer Buffer { get; } = new();

    /// <summary>
    /// 0 or 1, switched with Interlocked so concurrent first calls attach only once.
    /// </summary>
    private static int _attached;

    /// <summary>Idempotent: only the first call has any effect.</summary>
    public static void Attach( LogLevel? minLevel = null )
    {
        // Only the first caller gets past this, even from parallel threads.
        if (Interlocked.Exchange(ref _attached, 1) != 0) return;

        AppLogTarget.Attach(Buffer, minLevel ?? LogLevel.Debug);
    }
}
