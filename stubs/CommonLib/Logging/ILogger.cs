// Replaces CommonLib.Logging.ILogger of the maker's CommonLib (stub, written from its callers).
namespace CommonLib.Logging;

/// <summary>
/// A named logger taking string.Format style messages.
/// </summary>
public interface ILogger
{
    void Info(string format, params object?[] args);

    void Warn(string format, params object?[] args);

    void Error(string format, params object?[] args);
}
