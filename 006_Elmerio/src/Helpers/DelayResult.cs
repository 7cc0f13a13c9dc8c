namespace Elmerio.Helpers;

/// <summary>
/// How a TaskEx.Delay ended.
/// </summary>
public enum DelayResult
{
    /// <summary>
    /// The full delay passed, so the caller's loop may go on.
    /// </summary>
    TaskWillFinish,
    Cancelled
}
