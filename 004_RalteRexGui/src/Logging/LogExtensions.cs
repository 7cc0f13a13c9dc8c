namespace RalteRex.Gui.Logging;

/// <summary>
/// Extension helpers that tag a user action as an Info record so it can be told apart from other
/// messages in the log.
/// </summary>
internal static class LogExtensions
{
    public static void UserAction(this NLog.ILogger logger, string message, params object[] args) =>
        // "[USER] {0}" — constant template so the message template is fixed; user text is the single
        // positional argument, never parsed into the template itself.
        logger.Info("[USER] {0}", string.Format(message, args));

    /// <summary>
    /// Same formatting as UserAction, under the "[USER_ACTION]" tag; string.Format throws
    /// FormatException when message holds more placeholders than args.
    /// </summary>
    public static void LogUserAction(this NLog.ILogger logger, string message, params object[] args) =>
        logger.Info("[USER_ACTION] {0}", string.Format(message, args));
}
