// Replaces CommonLib.Logging.Logger of the maker's CommonLib (stub); the work is done by NLog.
namespace CommonLib.Logging;

/// <summary>
/// Hands out loggers writing through NLog under the given name.
/// </summary>
public static class Logger
{
    public static ILogger Get(string name) => new NLogLogger(NLog.LogManager.GetLogger(name));

    public static ILogger Get<T>() => Get(typeof(T).Name);

    public static ILogger Get<T>(string name) => Get(typeof(T).Name + ":" + name);

    private sealed class NLogLogger(NLog.Logger logger) : ILogger
    {
        public void Info(string format, params object?[] args) => logger.Info(format, args);

        public void Warn(string format, params object?[] args) => logger.Warn(format, args);

        public void Error(string format, params object?[] args) => logger.Error(format, args);
    }
}
