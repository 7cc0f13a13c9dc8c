namespace Elmerio.Helpers;

public static class TaskEx
{
    /// <summary>
    /// A delay that reports cancellation as a result instead of throwing.
    /// </summary>
    public static async Task<DelayResult> Delay(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            return DelayResult.TaskWillFinish;
        }
        catch (OperationCanceledException)
        {
            return DelayResult.Cancelled;
        }
    }
}
