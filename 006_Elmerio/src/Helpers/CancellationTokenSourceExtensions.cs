namespace Elmerio.Helpers;

public static class CancellationTokenSourceExtensions
{
    /// <summary>
    /// Cancels a source that may be null or already disposed.
    /// </summary>
    public static void SafeCancel(this CancellationTokenSource? source)
    {
        try
        {
            source?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
