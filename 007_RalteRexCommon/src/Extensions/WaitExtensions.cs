using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalteRex.Common.Extensions;

/// <summary>
/// To use the class:
///
/// 1) Import this namespace to access the extension method(s).
/// 2) Wait like this... bool success = await myWaitHandle.WaitOneAsync( 1000, token );
///
/// The advantage is that you can wait in the WaitHandle-way, but won't block your Task.
/// </summary>
public static class WaitExtensions
{
    public static Task<bool> WaitOneAsync( this WaitHandle handle,
                                           int             millisecondsTimeout,
                                           CancellationToken cancellationToken )
    {
        var tcs = new TaskCompletionSource<bool>();
        // The task completes with true when the handle is signaled and false when the
        // timeout elapses; only a cancellation request cancels it.
        //
        // Unsafe variant: the callback needs no ExecutionContext, so it is not captured.
        var registeredHandle =
            ThreadPool.UnsafeRegisterWaitForSingleObject(handle,
                                                         ( _, timedOut ) => tcs.TrySetResult(!timedOut),
                                                         null,
                                                         millisecondsTimeout,
                                                         executeOnlyOnce: true);

        // An already-cancelled token gives a cancelled task straight away and frees the wait
        // registration.
        if (cancellationToken.IsCancellationRequested)
        {
            registeredHandle.Unregister(null);
            tcs.TrySetCanceled();
            return tcs.Task;
        }

        // Whichever completes the task first wins: signal, timeout or cancellation; TrySet calls
        // make the others no-ops.
        var tokenRegistration =
            cancellationToken.Register(_ => tcs.TrySetCanceled(), null);

        // Release the wait registration and the token registration once the task completes.
        _ = tcs.Task.ContinueWith(_ =>
        {
            // Runs on any completion, so neither the thread-pool wait nor the token callback
            // outlives the task.
            registeredHandle?.Unregister(null);
            tokenRegistration.Dispose();
        }, CancellationToken.None);

        return tcs.Task;
    }

    public static Task<bool> WaitOneAsync( this WaitHandle handle,
                                           TimeSpan timeout,
                                           CancellationToken cancellationToken = default )
        => handle.WaitOneAsync((int)timeout.TotalMilliseconds, cancellationToken);

    public static Task<bool> WaitOneAsync( this WaitHandle handle,
                                           CancellationToken cancellationToken )
        => handle.WaitOneAsync(Timeout.Infinite, cancellationToken);
}
