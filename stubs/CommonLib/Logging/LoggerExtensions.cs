// Replaces the logging extensions of the maker's CommonLib (stub, written from its callers).
using System.Runtime.CompilerServices;

namespace CommonLib.Logging;

public static class LoggerExtensions
{
    /// <summary>
    /// Logs the calling method's name, followed by the given arguments object when there is one.
    /// </summary>
    public static void MethodName(this ILogger logger, object? args = null, [CallerMemberName] string methodName = "")
    {
        if (args == null)
            logger.Info("{0}()", methodName);
        else
            logger.Info("{0}({1})", methodName, args);
    }

    /// <summary>
    /// Logs as Info when isInfo is true, otherwise as Warn.
    /// </summary>
    public static void WarnOrInfo(this ILogger logger, bool isInfo, string format, params object?[] args)
    {
        if (isInfo)
            logger.Info(format, args);
        else
            logger.Warn(format, args);
    }
}
