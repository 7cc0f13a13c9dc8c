/*
 * Batches value changes and function calls on one connection and sends them to the server one
 * batch at a time. Requests go into the current change set, and when automatic updates are on each
 * request also tries to send. SendUpdates swaps out the current set, gives it a new update id and
 * records its nodes as pending. While that batch awaits confirmation, further sends are skipped
 * and requests accumulate. OnUpdateConfirmed notifies the confirmed nodes, clears the in-progress
 * status and sends what has accumulated, and a disconnect discards everything and restarts the
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Logging;
using Elmerio.Api;
using Elmerio.Api.NodeUpdates;
using Elmerio.Client.Node;
using Elmerio.Client.Settings;
using Elmerio.Connection;
using Elmerio.Connection.DomainObjects;
using Elmerio.Value;

namespace Elmerio.Client.ValueUpdates;

internal class UpdatePacketSender : IDisposable
{
    private readonly IClientConnectionHandler _clientConnectionHandler;
    private ValueUpdateStatus _status;
    private int _currentUpdateId;
    private ClientChangeSet _currentChangeSet = new();
    /// <summary>
    /// Maps each sent update id to the nodes whose values it carried, until OnUpdateConfirmed
    /// removes the entry.
    /// </summary>
    private readonly Dictionary<int, IEnumerable<ClientNode>> _pendingUpdates = [];
    private readonly object _pendingUpdatesLock = new();
    private readonly object _statusLock = new();

    private readonly ILogger _logger = Logger.Get<UpdatePacketSender>();

    public UpdatePacketSender(IClientConnectionHandler clientConnectionHandler)
    {
        _clientConnectionHandler = clientConnectionHandler;
        _status = ValueUpdateStatus.NoUpdateToSend;
        AutomaticUpdatesEnabled = true;
        SubscribeToEvents();
    }

    private void SubscribeToEvents()
    {
        _clientConnectionHandler.StateChanged +=
            OnConnectionHandlerStateChanged;
    }

    private void UnsubscribeFromEvents()
    {
        _clientConnectionHandler.StateChanged -=
            OnConnectionHandlerStateChanged;
    }

    private void OnConnectionHandlerStateChanged(object? sender, ConnectionStateChangedArgs e)
    {
        if (e.CurrentState == ClientConnectionState.Disconnected)
        {
            // Unsent changes and unconfirmed batches are dropped, and because the counter
            // restarts, the next batch again gets id 1.
            _status = ValueUpdateStatus.NoUpdateToSend;
            _currentChangeSet = ClientChangeSet.New;
            _pendingUpdates.Clear();
            _currentUpdateId = 0;
        }
    }

    public bool AutomaticUpdatesEnabled { get; set; }

    public async void RequestValueChange(ClientNode node, IElmerioValue value)
    {
        lock (_statusLock)
        {
            _currentChangeSet.SetValue(node, value);
        }

        if (AutomaticUpdatesEnabled)
        {
            await SendUpdates();
        }
    }


    /// <summary>
    /// Sends any pending value updates to the server
    /// </summary>
    /// <returns>Returns <c>false</c> if an update is currently being sent else <c>true</c>.</returns>
    public ValueTask<bool> SendUpdates()
    {
        ClientChangeSet changeSet = null;
        lock (_statusLock)
        {
            // Only one batch may be unconfirmed at a time; the caller gets false and the changes
            // stay in the current set for the send that follows confirmation.
            if (_status == ValueUpdateStatus.InProgress)
            {
                _logger.Info("Skipped sending update as another update is pending");
                return new(false);
            }

            _status = ValueUpdateStatus.InProgress;


            // The counter is incremented before use, so ids start at 1 after construction or a
            // disconnect.
            Interlocked.Increment(ref _currentUpdateId);

            lock (_pendingUpdatesLock)
            {
                changeSet = _currentChangeSet;
                _currentChangeSet = new ClientChangeSet();
                // A lazy query over the swapped-out set; it is enumerated only when the
                // confirmation arrives.
                var nodeList = changeSet.ValueUpdates.Select(vu => vu.Node);

                _pendingUpdates.Add(_currentUpdateId, nodeList);
            }
        }

        foreach (var valueUpdate in changeSet.ValueUpdates)
        {
            _logger.Info(
                "Sending value change request of {0} --> {1} to {2}",
                valueUpdate.Node.Thing.Name,
                valueUpdate.Node.Name,
                valueUpdate.Value);
        }

        // The bool comes from the connection handler's SendPacketAsync; the server's confirmation
        // arrives later through OnUpdateConfirmed.
        return new(SendChangeSet(changeSet));
    }

    private Task<bool> SendChangeSet(ClientChangeSet changeSet)
    {
        // The packet carries the update id, which the confirmation uses to find the batch in
        // _pendingUpdates.
        var update = new UpdateNodesFromUserPacket(
            _currentUpdateId,
            changeSet.ValueUpdates.Select(
                u =>
                    new ValueUpdateItem(u.Node.NodeId, u.Value)).ToList(),
            changeSet.FunctionExecutionRequest);

        return _clientConnectionHandler.SendPacketAsync(update);
    }

    public async void RequestFunctionExecution(
        ClientNode node,
        uint functionId,
        IReadOnlyList<IElmerioValue> arguments)
    {
        lock (_statusLock)
        {
            var executionRequest = new FunctionExecutionRequestItem(node.NodeId, functionId, arguments);
            _currentChangeSet.AddFunctionExecution(executionRequest);
        }

        if (AutomaticUpdatesEnabled)
        {
            await SendUpdates();
        }
    }

    public async void OnUpdateConfirmed(int updateId)
    {
        IEnumerable<ClientNode> updatedNodes;

        lock (_pendingUpdatesLock)
        {
            // Unknown or already-confirmed ids, including ones dropped by a disconnect, are
            // ignored and leave the status unchanged.
            if (!_pendingUpdates.TryGetValue(updateId, out updatedNodes))
            {
                return;
            }

            _pendingUpdates.Remove(updateId);
        }

        foreach (var node in updatedNodes)
        {
            node.OnServerReceivedValueRequest();
        }

        bool sendUpdates;
        lock (_statusLock)
        {
            // Status is cleared only on confirmation, so a batch never confirmed blocks further
            // sends until a disconnect resets it.
            _status = ValueUpdateStatus.NoUpdateToSend;

            // Changes that arrived while the batch was in flight are sent now, because the
            // requests that added them were skipped.
            sendUpdates = AutomaticUpdatesEnabled && _currentChangeSet.IsNotEmpty;
        }

        if (sendUpdates)
        {
            await SendUpdates();
        }
    }

    public void Dispose()
    {
        UnsubscribeFromEvents();
    }
}

/// <summary>
/// One node's requested value; SetValue overwrites Value in place, so a node appears at most once
/// per change set.
/// </summary>
internal class ValueChangeRequest
{
    public ValueChangeRequest(ClientNode node, IElmerioValue value)
    {
        Node = node;
        Value = value;
    }

    public ClientNode Node { get; }

    public IElmerioValue Value { get; set; }
}
