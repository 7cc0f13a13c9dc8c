/*
 * Holds one pending function call: the node, its arguments and its id, plus a TimeoutTcs whose
 * task the caller awaits. The task is completed by Finish with the returned value, or by
 * FinishWithException with the server's error text. Otherwise the TimeoutTcs settles it when the
 * timeout elapses or the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Tasks;
using Elmerio.Client.Node;
using Elmerio.Value;

namespace Elmerio.Client.Functions
{
    internal class FunctionNodeStateTracker
    {
        private readonly TimeSpan _timeout;
        private readonly CancellationToken _cancellationToken;
        private readonly TimeoutTcs<IElmerioValue?> _completionSource;


        public FunctionNodeStateTracker(ClientNode node, IReadOnlyList<IElmerioValue?> arguments, TimeSpan timeout, uint functionId, CancellationToken cancellationToken)
        {
            Node = node;
            Arguments = arguments;
            _timeout = timeout;
            FunctionId = functionId;
            _cancellationToken = cancellationToken;

            // ThrowExceptionOnTimeout is set so that an elapsed timeout is reported to the
            // awaiting caller as a failure. Without it, the caller could not tell a timeout apart
            // from a function that legitimately returned null.
            _completionSource = new TimeoutTcs<IElmerioValue?>(timeout, null, cancellationToken, null, null, null, "tcs_function_tracker")
            {
                ThrowExceptionOnTimeout = true
            };
        }


        public ClientNode Node { get; }
        public IReadOnlyList<IElmerioValue?> Arguments { get; }
        public uint FunctionId { get; }
        public Task<IElmerioValue?> Task => _completionSource.Task;


        public void Finish(IElmerioValue? value)
        {
            _completionSource.TrySetResult(value);
        }

        public void FinishWithException(string message)
        {
            // The server's error text becomes the message of a plain Exception, which the caller
            // sees when it awaits Task.
            _completionSource.TrySetException(new Exception(message));
        }
    }
}
