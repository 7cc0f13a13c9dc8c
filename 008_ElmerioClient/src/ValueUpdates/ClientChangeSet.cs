/*
 * Collects value changes and function-execution requests into one batch to send together. Values
 * are keyed by node id, so setting the same node twice leaves one entry holding the last value,
 * while function executions are appended in call order and never merged.
 */
using System.Collections.Generic;
using System.Linq;
using Elmerio.Api.NodeUpdates;
using Elmerio.Client.Node;
using Elmerio.Client.Settings;
using Elmerio.Value;

namespace Elmerio.Client.ValueUpdates;

public class ClientChangeSet
{
    private readonly List<ValueChangeRequest> _valueUpdates = [];
    private readonly List<FunctionExecutionRequestItem> _functionExecutionRequests = [];
    
    /// <summary>
    /// Each read returns a new, empty set rather than a shared one.
    /// </summary>
    public static ClientChangeSet New => new();
    internal IReadOnlyList<ValueChangeRequest> ValueUpdates => _valueUpdates;
    public IReadOnlyList<FunctionExecutionRequestItem> FunctionExecutionRequest => _functionExecutionRequests;
    public bool IsEmpty => ValueUpdates.Count == 0 && _functionExecutionRequests.Count == 0;
    
    public bool IsNotEmpty => !IsEmpty;
    
    public void AddFunctionExecution(FunctionExecutionRequestItem functionExecutionRequest)
    {
        _functionExecutionRequests.Add(functionExecutionRequest);
    }

    public ClientChangeSet SetValue(ClientNode node, IElmerioValue value)
    {
        // Node ids are compared with static Equals, so ids equal by value match even when they are
        // distinct objects.
        var existingUpdate = _valueUpdates.FirstOrDefault(vu => Equals(vu.Node.NodeId, node.NodeId));
        
        if (existingUpdate != null)
        {
            existingUpdate.Value = value;
        }
        else
        {
            _valueUpdates.Add(new(node,value));
        }

        return this;
    }
}
