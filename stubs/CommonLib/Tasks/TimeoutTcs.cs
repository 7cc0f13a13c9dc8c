// Replaces CommonLib.Tasks.TimeoutTcs<T> of the maker's CommonLib (stub, written from its callers).
namespace CommonLib.Tasks;

/// <summary>
/// A completion source that completes by itself: with timeoutValue once the timeout passes (or with
/// a TimeoutException when ThrowExceptionOnTimeout is set), and with cancellationValue when the
/// token is cancelled. The first outcome wins; later TrySet calls are ignored.
/// </summary>
public class TimeoutTcs<T>
{
    private readonly TaskCompletionSource<T> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TimeoutTcs(
        TimeSpan timeout,
        T timeoutValue = default!,
        CancellationToken cancellationToken = default,
        T cancellationValue = default!,
        Action? onCancelled = null,
        Action? onTimeout = null,
        string? debugName = null)
    {
        var timer = new CancellationTokenSource(timeout);
        var timerRegistration = timer.Token.Register(() =>
        {
            var completed = ThrowExceptionOnTimeout
                ? _tcs.TrySetException(new TimeoutException($"{debugName} timed out after {timeout}"))
                : _tcs.TrySetResult(timeoutValue);
            if (completed) onTimeout?.Invoke();
        });
        var cancelRegistration = cancellationToken.Register(() =>
        {
            if (_tcs.TrySetResult(cancellationValue)) onCancelled?.Invoke();
        });
        _tcs.Task.ContinueWith(_ =>
        {
            cancelRegistration.Dispose();
            timerRegistration.Dispose();
            timer.Dispose();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Read when the timeout passes, so it may be set after construction.
    /// </summary>
    public bool ThrowExceptionOnTimeout { get; set; }

    public Task<T> Task => _tcs.Task;

    public bool TrySetResult(T result) => _tcs.TrySetResult(result);

    public bool TrySetException(Exception exception) => _tcs.TrySetException(exception);
}
