/*
 * Argument object that carries the FunctionNodeStateTracker of a node execution request.
 */
using Elmerio.Client.Functions;

namespace Elmerio.Client.Node
{
    class NodeExecutionRequestArgs
    {
        public NodeExecutionRequestArgs(FunctionNodeStateTracker functionStateTracker)
        {
            FunctionStateTracker = functionStateTracker;
        }


        public FunctionNodeStateTracker FunctionStateTracker { get; }
    }
}
