/*
 * Matches remote function executions with the results the server reports for them.
 * RequestFunctionExecution marks the node Requesting and takes a fresh id from an interlocked
 * counter. It registers a FunctionNodeStateTracker under that id in a locked dictionary, sends the
 * request through UpdatePacketSender, and hands back the tracker's task. ReportFunctionResult
 * takes the tracker out by the response's function id and completes its task with the return value
 * or with an exception. The tracker is registered before the request is sent, so a response that
 * comes back at once still finds it.
 */
using CommonLib.Logging;
using Elmerio.Api.NodeUpdates;
using System.Threading;
using System.Threading.Tasks;
using Elmerio.Client.Node;
using Elmerio.Client.ValueUpdates;
using System;
using System.Collections.Generic;
using Elmerio.Value;

namespace Elmerio.Client.Functions
{
    internal class ExecutingFunctionsTracker
    {
        private readonly UpdatePacketSender _updatePacketSender;
        /// <summary>
        /// Only changed through Interlocked.Increment, so concurrent callers never share an id. The
        /// first id handed out is 1.
        /// </summary>
        private int _counter;

        private readonly Dictionary<uint, FunctionNodeStateTracker> _executingFunctions =
            new Dictionary<uint, FunctionNodeStateTracker>();

        private readonly ILogger _logger = Logger.Get<ExecutingFunctionsTracker>();


        public ExecutingFunctionsTracker(UpdatePacketSender updatePacketSender)
        {
            _updatePacketSender = updatePacketSender;
        }



        private uint GetFunctionId()
        {
            var newId = Interlocked.Increment(ref _counter);
            // After int.MaxValue the counter wraps to negative values, and the cast maps those to
            // uint values above int.MaxValue. Ids therefore stay distinct across the first 2^32
            // calls.
            return (uint) newId;
        }


        public Task<IElmerioValue?> RequestFunctionExecution(ClientNode node, IReadOnlyList<IElmerioValue?> arguments, TimeSpan timeout, CancellationToken token, Action<ClientNodeState>? executionStateCallback = null)
        {
            node.SetState(ClientNodeState.Requesting);

            var functionId = GetFunctionId();

            var tracker = new FunctionNodeStateTracker(node, arguments, timeout, functionId, token);

            lock (_executingFunctions)
            {
                // Can only trigger if an id is still pending when the counter comes round to it
                // again.
                if (_executingFunctions.ContainsKey(functionId))
                {
                    throw new InvalidOperationException($"Function id = {functionId} is already present");
                }

                _executingFunctions.Add(functionId, tracker);
            }

            // Sent only after the tracker is in the dictionary, so a fast response cannot arrive
            // before its entry exists.
            _updatePacketSender.RequestFunctionExecution(node, functionId, arguments);

            return tracker.Task;
        }


        public void ReportFunctionResult(FunctionExecutionResponseItem response)
        {
            FunctionNodeStateTracker tracker;

            lock (_executingFunctions)
            {
                var functionId = response.FunctionId;
                // Looking up and removing inside the same lock means at most one report can claim
                // a given tracker.
                if (_executingFunctions.TryGetValue(functionId, out tracker))
                {
                    _executingFunctions.Remove(functionId);
                }
            }

            // Null means the id was never registered or was already claimed by an earlier report.
            // The response is logged and dropped.
            if (tracker == null)
            {
                _logger.Error("Server reported result for function node {0}, but execution of that function is not tracked anymore", response.NodeId);
                return;
            }


            if (response.IsSuccess)
            {
                tracker.Finish(response.ReturnValue);
            }
            else
            {
                tracker.FinishWithException(response.ErrorMessage);
            }
        }
    }
}
