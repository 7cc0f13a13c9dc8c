using RalteRex.Common.Logging;

namespace RalteRex.Gui.Logging;

/// <summary>
/// The line format shared by the viewer's buffer and its colorizer: a fixed-width, fixed-position
/// prefix — "HH:mm:ss.fff" + "  " + token padded to 5 + "  " — so the colorizer can locate the
/// level token by offset instead of re-parsing each line.
/// </summary>
internal static class LogLineFormatter
{
    /// <summary>
    /// These offsets must match Append exactly; LogLineColorizer reads the level token at these
    /// fixed positions.
    /// </summary>
    public const int TimestampLength = 12;      // "HH:mm:ss.fff"
    public const int LevelOffset = 14;          // after the timestamp and two spaces
    public const int LevelLength = 5;           // TRACE / DEBUG / INFO / WARN / ERROR / FATAL
    public const int MessageOffset = 21;        // after the padded token and two spaces

    public static void Append(System.Text.StringBuilder builder, in LogRecord record, bool includeCamera)
    {
        builder.Append(record.Timestamp.ToString("HH:mm:ss.fff"));
        builder.Append("  ");
        // Padding to 5 keeps MessageOffset at 21 for every level, for example "INFO " and "WARN ".
        builder.Append(Token(record.Level).PadRight(LevelLength));
        builder.Append("  ");
        // The camera tag sits after MessageOffset, so it is tinted along with the message.
        if (includeCamera && record.Camera != null) builder.Append('[').Append(record.Camera).Append("] ");
        builder.Append(record.Message);
        builder.Append('\n');

        // Exception text as an indented continuation.
        if (record.Exception != null)
        {
            foreach (var ln in record.Exception.Split('\n'))
            {
                // 17 spaces, shorter than MessageOffset (21), so the colorizer treats short
                // continuation lines as exception text.
                builder.Append("                 ").Append(ln.TrimEnd('\r')).Append('\n');
            }
        }
    }

    /// <summary>
    /// "-" is only 1 character and gets padded to 5, which keeps the layout fixed for unknown
    /// levels.
    /// </summary>
    public static string Token(NLog.LogLevel level) => level switch
    {
        _ when level == NLog.LogLevel.Trace => "TRACE",
        _ when level == NLog.LogLevel.Debug => "DEBUG",
        _ when level == NLog.LogLevel.Info => "INFO",
        _ when level == NLog.LogLevel.Warn => "WARN",
        _ when level == NLog.LogLevel.Error => "ERROR",
        _ when level == NLog.LogLevel.Fatal => "FATAL",
        _ => "-"
    };
}
