/*
 * Keeps the client's list of nodes, and the things that own them, in step with packets from the
 * server, guarding both lists with one lock. A session-create ack brings the local list into line
 * with the full set sent by the server, while update packets apply update results, added groups,
 * removals, value changes and function responses in that order. Nodes send their own value changes
 * through one shared UpdatePacketSender and ExecutingFunctionsTracker. Each change is reported
 * through NodeListChanged as added nodes, removed ids or value updates. After Dispose, the public
 * lookups and packet entry points throw ObjectDisposedException, while removal and ack handling
 * return silently.
 */
using Elmerio.Api;
using Elmerio.Api.Enums;
using Elmerio.Api.Helpers;
using Elmerio.Api.Login;
using Elmerio.Api.Node;
using Elmerio.Api.NodeUpdates;
using Elmerio.Client.Functions;
using Elmerio.Client.Node;
using Elmerio.Client.Thing;
using Elmerio.Client.ValueUpdates;
using Elmerio.Connection;
using Elmerio.Helpers;
using Elmerio.Node;
using Elmerio.Value;

namespace Elmerio.Client.Services;

public class NodeService : INodeService
{
    /// <summary>
    /// Starts as true. The user's session-create packet reads it, and SendUpdateSubscriptionState
    /// sends it to the server whenever it is switched.
    /// </summary>
    public bool NodeChangeSubscriptionEnabled { get; private set; } = true;

    private readonly IClientConnectionHandler _clientConnectionHandler;
    private readonly UpdatePacketSender _updatePacketSender;
    private readonly ExecutingFunctionsTracker _executingFunctionsTracker;
    private readonly ThingManagementService _thingService;

    private bool _isDisposed;
    /// <summary>
    /// A node is identified by its thing's token plus the node name.
    /// </summary>
    private readonly List<ClientNode> _availableNodes = [];
    /// <summary>
    /// RemoveNode drops a thing once its last node is gone, but a group with no nodes can still add
    /// a thing here.
    /// </summary>
    private readonly List<ClientThing> _things = [];


    /// <summary>
    /// Guards both _availableNodes and _things.
    /// </summary>
    private readonly object _nodesLock = new();


    public NodeService(IClientConnectionHandler clientConnectionHandler, ThingManagementService thingService)
    {
        _clientConnectionHandler = clientConnectionHandler;
        _updatePacketSender = new UpdatePacketSender(_clientConnectionHandler);
        _executingFunctionsTracker = new ExecutingFunctionsTracker(_updatePacketSender);
        _thingService = thingService;
    }

    public bool AutomaticUpdatesEnabled
    {
        get => _updatePacketSender.AutomaticUpdatesEnabled;
        set => _updatePacketSender.AutomaticUpdatesEnabled = value;
    }

    public async void SendUpdates()
    {
        // Sending updates by hand is allowed only while automatic sending is off.
        if (AutomaticUpdatesEnabled) throw new InvalidOperationException("Cannot manually send updates when AutomaticUpdatesEnabled is true");
        await _updatePacketSender.SendUpdates();
    }

    /// <summary>
    /// Only a Success ack changes state. Any other response type leaves the node list as it was.
    /// </summary>
    public void ProcessInitialPacket(UserSessionCreateAckPacket userSessionCreateAck)
    {
        if (_isDisposed) throw new ObjectDisposedException(nameof(NodeService));
        if (userSessionCreateAck.Type != LoginResponseType.Success) return;

        // A user without things may get an ack without node groups.
        var nodeGroups = userSessionCreateAck.NodeGroups ?? [];

        // The removal set is worked out against the old list before anything is added. For
        // example, with local {A,B} and incoming {B,C}, C is added and A is removed.
        var nonExistingNodes = FindNodesThatNotLogerExist(nodeGroups);
        AddOrUpdateNodes(nodeGroups);
        RemoveNodes(nonExistingNodes);
    }


    /// <summary>
    /// Returns local ids that no incoming group lists. A group whose Nodes is null adds no ids, so
    /// every local node of that thing counts as gone.
    /// </summary>
    private IReadOnlyList<NodeId> FindNodesThatNotLogerExist(IReadOnlyList<NodeGroup> nodeGroups)
    {
        var incomingNodes = new List<NodeId>();
        foreach (var nodeGroup in nodeGroups)
            if (nodeGroup.Nodes != null)
                foreach (var node in nodeGroup.Nodes) incomingNodes.Add(new NodeId(nodeGroup.ThingToken, node.Name));

        IReadOnlyList<NodeId> nodesToBeRemoved;
        lock (_nodesLock)
        {
            var existingNodes = _availableNodes.Select(n => n.NodeId);
            nodesToBeRemoved = existingNodes.Except(incomingNodes).ToList().AsReadOnly();
        }

        return nodesToBeRemoved;
    }

    public void ProcessUpdatePacket(UpdateNodesFromThingPacket updateNodesFromThingPacket)
    {
        if (_isDisposed) throw new ObjectDisposedException(nameof(NodeService));

        // Additions come before value updates, so a value sent in the same packet for a newly
        // added node finds that node.
        HandleValueUpdateResults(updateNodesFromThingPacket.UpdateResults);
        AddOrUpdateNodes(updateNodesFromThingPacket.NewNodeGroups);
        RemoveNodes(updateNodesFromThingPacket.RemovedNodes);
        UpdateValues(updateNodesFromThingPacket.ValueUpdates);
        HandleFunctionExecutionResponses(updateNodesFromThingPacket.FunctionExecutionResponses);
    }

    private void HandleFunctionExecutionResponses(IReadOnlyList<FunctionExecutionResponseItem> executionResponses)
    {
        // Every response is passed to the tracker even when no local node matches it. A matching
        // node is set back to Idle first.
        foreach (var response in executionResponses)
        {
            var matchingNode = _availableNodes.FirstOrDefault(n => n.NodeId.IsEqual(response.NodeId));
            if (matchingNode != null) matchingNode.SetState(ClientNodeState.Idle);
            _executingFunctionsTracker.ReportFunctionResult(response);
        }
    }

    /// <summary>
    /// Results for unknown nodes are skipped. An unknown result type throws, which stops the
    /// remaining items and the rest of ProcessUpdatePacket.
    /// </summary>
    private void HandleValueUpdateResults(IReadOnlyList<NodeUpdateResulItem> valueSetResults)
    {
        foreach (var updateResult in valueSetResults)
        {
            var nodeId = updateResult.NodeId;
            var result = updateResult.Result;
            ClientNode? matchingNode;
            lock (_nodesLock)
            {
                matchingNode = _availableNodes.FirstOrDefault(n => n.NodeId.IsEqual(nodeId));
            }

            if (matchingNode != null)
            {
                switch (result.ResultType)
                {
                    case DeviceNodeUpdateResultType.Success:
                        matchingNode.OnNodeUpdatedSuccessfully();
                        break;
                    case DeviceNodeUpdateResultType.Failure:
                        matchingNode.OnNodeError();
                        break;
                    default:
                        throw new InvalidOperationException("Unknown result type: " + result.ResultType);
                }
            }
        }
    }

    private void AddOrUpdateNodes(IReadOnlyList<NodeGroup> nodeGroups)
    {
        // An empty list returns without raising an event. Otherwise the event is raised even when
        // no node was new.
        if (nodeGroups.Count == 0) return;

        var newNodes = new List<ClientNode>();
        List<ValueUpdateItem>? valueUpdates = null;


        lock (_nodesLock)
        {
            foreach (var nodeGroup in nodeGroups)
            {
                // Things are matched by token. An unknown token creates a thing with the current
                // time and an empty name if the group has none.
                var matchingThing = _things.FirstOrDefault(t => string.Equals(nodeGroup.ThingToken, t.Token));

                if (matchingThing == null)
                {
                    matchingThing = new ClientThing(nodeGroup.ThingId, nodeGroup.ThingToken, DateTime.Now, true, nodeGroup.ThingName ?? string.Empty, DateTime.Now, _thingService, "");
                    _things.Add(matchingThing);
                }

                if (matchingThing.Name != nodeGroup.ThingName) matchingThing.UpdateThingName(nodeGroup.ThingName);

                if (nodeGroup.Nodes != null)
                    foreach (var node in nodeGroup.Nodes)
                    {
                        var wantedNodeId = new NodeId(nodeGroup.ThingToken, node.Name);
                        var matchingNode = _availableNodes.FirstOrDefault(n => n.NodeId.IsEqual(wantedNodeId));

                        // A new node is wrapped and added. An existing node whose value differs is
                        // set to Idle and queued for a value update, which is applied after the
                        // lock is released.
                        if (matchingNode == null)
                        {
                            var clientNode = AddNode(node.ToElmerioNode(matchingThing), matchingThing);
                            newNodes.Add(clientNode);
                        }
                        else if (!matchingNode.Value.IsEqualTo(node.Value))
                        {
                            matchingNode.SetState(ClientNodeState.Idle);

                            valueUpdates ??= [];

                            valueUpdates.Add(new ValueUpdateItem(wantedNodeId, node.Value));
                        }
                    }
            }
        }

        // Listeners hear about the added nodes first, then about the value changes in a separate
        // event.
        NodeListChanged.SafeRaiseEvent(this, new NodeListChangedArgs(newNodes, null, null));

        UpdateValues(valueUpdates);
    }

    private ClientNode AddNode(ElmerioNode nodeToAdd, ClientThing thing)
    {
        var elmerioNode = new ClientNode(thing, nodeToAdd, _updatePacketSender, _executingFunctionsTracker);
        // Taking this lock again while AddOrUpdateNodes already holds it works because C# locks
        // are re-entrant for the same thread.
        lock (_nodesLock)
        {
            _availableNodes.Add(elmerioNode);
        }

        return elmerioNode;
    }


    /// <summary>
    /// The parent thing is removed when no remaining node shares its token.
    /// </summary>
    private void RemoveNode(ClientNode nodeToRemove)
    {
        if (_isDisposed) return;

        var parentThing = nodeToRemove.Thing;
        lock (_nodesLock)
        {
            _availableNodes.Remove(nodeToRemove);

            var anyNodesLeftWithThing = _availableNodes.Any(n => n.Thing.Token == parentThing.Token);
            if (!anyNodesLeftWithThing) _things.Remove(parentThing);
        }
    }

    private void RemoveNodes(IReadOnlyList<NodeId> nodeIdsToRemove)
    {
        if (_isDisposed) return;

        // Ids with no local node are skipped. The event lists only nodes that were actually
        // removed, but it is still raised when none matched.
        if (nodeIdsToRemove.Count == 0) return;

        var nodesToRemove = new List<ClientNode>();
        lock (_nodesLock)
        {
            foreach (var nodeId in nodeIdsToRemove)
            {
                var matchingNode = _availableNodes.FirstOrDefault(n => n.NodeId.IsEqual(nodeId));
                if (matchingNode != null) nodesToRemove.Add(matchingNode);
            }
        }

        foreach (var nodeToRemove in nodesToRemove) RemoveNode(nodeToRemove);

        var removedNodeIds = nodesToRemove.Select(n => n.NodeId).ToArray();
        NodeListChanged.SafeRaiseEvent(this, new NodeListChangedArgs(null, removedNodeIds, null));
    }

    public void ProcessUpdateAck(UpdateNodesFromUserAck updateNodesFromUserAck)
    {
        // Acks that arrive after Dispose are ignored.
        if (_isDisposed) return;
        _updatePacketSender.OnUpdateConfirmed(updateNodesFromUserAck.PacketId);
    }

    private void UpdateValues(IReadOnlyList<ValueUpdateItem>? valueUpdates)
    {
        // A null or empty list raises no event. Otherwise the event carries the full input list,
        // including ids that matched no node.
        if (valueUpdates == null || !valueUpdates.Any()) return;

        foreach (var valueUpdate in valueUpdates)
        {
            var nodeIdToUpdate = valueUpdate.NodeId;
            IElmerioValue newValue = valueUpdate.Value;

            ClientNode? matchingNode;

            lock (_nodesLock)
            {
                matchingNode = _availableNodes.FirstOrDefault(n => n.NodeId.IsEqual(nodeIdToUpdate));
            }

            if (matchingNode != null) matchingNode.UpdateValueFromServer(newValue);
        }

        NodeListChanged.SafeRaiseEvent(this, new NodeListChangedArgs(null, null, valueUpdates));
    }


    /// <summary>
    /// Returns the first node in list order whose name matches, whatever thing it belongs to, and
    /// throws if there is none.
    /// </summary>
    public ClientNode GetByName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (_isDisposed) throw new ObjectDisposedException(nameof(NodeService));

        lock (_nodesLock)
        {
            var node = _availableNodes.FirstOrDefault(n => n.Name == name);
            if (node == null) throw new InvalidOperationException("Failed to find node " + name + " in nodes");

            return node;
        }
    }

    public IReadOnlyList<ClientNode> All
    {
        get
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(NodeService));


            lock (_nodesLock)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return _availableNodes.ToArray();
            }
        }
    }

    public ClientNode this[string index] => GetByName(index);
    public event EventHandler<NodeListChangedArgs>? NodeListChanged;

    public void StopReceivingChangeNotifications()
    {
        NodeChangeSubscriptionEnabled = false;
        SendUpdateSubscriptionState();
    }

    public void StartReceivingChangeNotifications()
    {
        NodeChangeSubscriptionEnabled = true;
        SendUpdateSubscriptionState();
    }

    /// <summary>
    /// Sends the current flag, so both toggles above use this method.
    /// </summary>
    public async void SendUpdateSubscriptionState()
    {
        var updateChangePacket = new UpdateClientNodeSubscriptionPacket(NodeChangeSubscriptionEnabled);
        await _clientConnectionHandler.SendPacketAsync(updateChangePacket);
    }

    public void Dispose()
    {
        // All is read while _isDisposed is still false. The list is cleared, and RemoveNode is
        // then called on each snapshot entry so their things are dropped too. No NodeListChanged
        // event is raised here. The flag is set last because the earlier steps call members that
        // check it.
        _updatePacketSender.Dispose();
        lock (_nodesLock)
        {
            var nodes = All;
            _availableNodes.Clear();
            foreach (var node in nodes) RemoveNode(node);
        }

        _isDisposed = true;
    }
}
