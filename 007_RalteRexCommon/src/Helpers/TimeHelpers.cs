using System;

namespace RalteRex.Common.Helpers;

/// <summary>
/// Import this namespace and use the extension methods as follows:
///
/// TimeSpan? elapsed = TimeSpan.FromSeconds( 1 );
/// var text = elapsed.ToShortStr(); // "1s0ms"
/// </summary>
public static class TimeHelpers
{
    public static string ToShortStr(this TimeSpan? timeSpan)
    {
        if (!timeSpan.HasValue)
            return "-";

        return timeSpan.Value.ToShortStr();
    }

    /// <summary>
    /// Returns a compact, stopwatch-like text, e.g.:
    ///
    /// 1d19h49m10s
    /// 2h8m10s
    /// 37m10s
    /// 4s759ms   (below secondsToSkipMsPart seconds)
    /// 11s       (from secondsToSkipMsPart seconds on)
    /// 759ms     (below one second)
    ///
    /// Milliseconds are shown only while the whole seconds are below
    /// <paramref name="secondsToSkipMsPart"/>; for longer spans they are omitted to keep
    /// the text short.
    /// </summary>
    public static string ToShortStr(this TimeSpan timeSpan, int secondsToSkipMsPart = 5)
    {
        // From one day on the day count leads and milliseconds are dropped.
        var days = (int)timeSpan.TotalDays;
        if (days > 0)
            return $"{days}d{timeSpan.Hours}h{timeSpan.Minutes}m{timeSpan.Seconds}s";

        if (timeSpan.Hours > 0)
            return $"{timeSpan.Hours}h{timeSpan.Minutes}m{timeSpan.Seconds}s";

        if (timeSpan.Minutes > 0)
            return $"{timeSpan.Minutes}m{timeSpan.Seconds}s";

        // Only whole seconds are checked here, so 0.759 s gives "759ms".
        if (timeSpan.Seconds < 1)
            return $"{timeSpan.Milliseconds}ms";

        // With the default of 5, 4.759 s gives "4s759ms" and 5.2 s gives "5s".
        if (timeSpan.Seconds < secondsToSkipMsPart)
            return $"{timeSpan.Seconds}s{timeSpan.Milliseconds}ms";

        return $"{timeSpan.Seconds}s";
    }
}
