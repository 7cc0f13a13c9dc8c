using CommonLib.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Elmerio.Client.Functions;
using Elmerio.Client.Thing;
using Elmerio.Client.ValueUpdates;
using Elmerio.Helpers;
using Elmerio.Node;
using Elmerio.Value;

namespace Elmerio.Client.Node
{
    /// <summary>
    /// Client-side lifecycle of a node's value change or function call.
    /// </summary>
    public enum ClientNodeState
    {
        /// <summary>
        /// Client thinks that this node is currently idle. Can request value changes / function executions.
        /// </summary>
        Idle,

        /// <summary>
        /// Client requested change of this node. There should be a callback after these many seconds.
        /// </summary>
        Requesting,

        /// <summary>
        /// Server reports that it's changing value of this node right now. It has already sent TCP packet
        /// with ClientRequestedChangePacket and is about to send a packet to the device via WiFi.
        /// </summary>
        ChangingValue,

        /// <summary>
        /// Either value of the node is being changed or the function is being executed.
        /// In both cases it's just waiting for a response.
        /// </summary>
        DeviceProcessing,

        Error,
        Offline
    }


    /// <summary>
    /// Wraps a base node with request state. Values change on the base node, and the Value setter
    /// always throws.
    /// </summary>
    public class ClientNode : IElmerioNode
    {
        private readonly CommonLib.Logging.ILogger _logger = Logger.Get<ElmerioClient>();
        private readonly IElmerioNode _baseNode;
        private readonly UpdatePacketSender _updatePacketSender;
        private readonly ExecutingFunctionsTracker _executingFunctionsTracker;
        private ClientNodeState _nodeState;



        internal ClientNode(ClientThing thing, IElmerioNode baseNode, UpdatePacketSender updatePacketSender, ExecutingFunctionsTracker executingFunctionsTracker)
        {
            // The state is set before the other fields, but an Idle start equals the default, so
            // no event fires.
            SetState(ClientNodeState.Idle);
            _baseNode = baseNode;
            _updatePacketSender = updatePacketSender;
            _executingFunctionsTracker = executingFunctionsTracker;
            Thing = thing;
        }


        public IElmerioNode BaseNode => _baseNode;
        private void ValidateNewValueForNode(IElmerioValue newValue)
        {
            if (newValue == null)
            {
                throw new ArgumentNullException(nameof(newValue));
            }

            if (Value.Type != newValue.Type)
            {
                throw new InvalidOperationException($"Cannot assign {newValue.Type} to {Value.Type}");
            }
        }

        /// <summary>
        /// This method is only called internally by ClientNodes when a notification was received.
        /// </summary>
        /// <param name="newValue">The new value.</param>
        /// <exception cref="System.ArgumentNullException">newValue</exception>
        /// <exception cref="System.InvalidOperationException">Cannot assign ... to ...</exception>
        public void UpdateValueFromServer(IElmerioValue newValue)
        {
            ValidateNewValueForNode(newValue);

            // An equal value is ignored, so the state stays as it is, for example Requesting.
            if (Value.IsEqualTo(newValue))
            {
                return;
            }

            // A differing server value overrides any pending request and returns the node to Idle.
            _baseNode.SetValue(newValue);
            SetState(ClientNodeState.Idle);
        }

        public void SetValue(IElmerioValue value)
        {
            ValidateNewValueForNode(value);

            if (IsReadOnly)
            {
                throw new InvalidOperationException("Cannot set value of ReadOnly node");
            }

            // Setting an equal value sends no request and raises no event.
            if (Value.IsEqualTo(value))
            {
                return;
            }


            ValueRequested.SafeRaiseEvent(this, value);

            _logger.Info("Update value of node {0} to '{1}'", Name, value);

            SetState(ClientNodeState.Requesting);
            // The request goes out before the local write. A value the server later changes is
            // corrected by UpdateValueFromServer.
            _updatePacketSender.RequestValueChange(this, value);

            // Value is set locally for faster updates in UI
            _baseNode.SetValue(value);
        }


        public event EventHandler<ClientNodeState> NodeStateChanged;


        public event EventHandler<IElmerioValue>? ValueRequested;

        /// <summary>
        /// Non-Elmerio values are converted first and then pass the same type check as SetValue.
        /// </summary>
        public void Set<TValue>(TValue value)
        {
            if (value is IElmerioValue elmerioValue)
            {
                SetValue(elmerioValue);
            }
            else
            {
                var elmerioValue2 = CShapTypeResolver.CreateValue(value);
                SetValue(elmerioValue2);
            }
        }




        public NodeType Type => _baseNode.Type;
        public ClientThing Thing { get; }
        public NodeId NodeId => _baseNode.NodeId;
        public bool IsReadOnly => _baseNode.IsReadOnly;
        public string Name => _baseNode.Name;
        public ElmerioUnit UnitType => _baseNode.UnitType;
        public NodeKind Kind => _baseNode.Kind;

        /// <summary>
        /// Current value of the node.
        /// </summary>
        public IElmerioValue? Value
        {
            get => _baseNode.Value;

            set => throw new InvalidOperationException();
        }



        public void OnServerReceivedValueRequest()
        {
            SetState(ClientNodeState.ChangingValue);
        }

        public void OnNodeUpdatedSuccessfully()
        {
            SetState(ClientNodeState.Idle);
        }

        public void OnNodeError()
        {
            SetState(ClientNodeState.Error);
        }

        public ClientNodeState NodeState => _nodeState;

        /// <summary>
        /// Events fire only on real transitions, so handlers never see repeats.
        /// </summary>
        internal void SetState(ClientNodeState newState)
        {
            if (newState == _nodeState)
            {
                return;
            }

            _logger.Info("Changed node '{0}' state: {1} -> {2}", Name, _nodeState, newState);

            _nodeState = newState;


            NodeStateChanged.SafeRaiseEvent(this, newState);
        }

        public Task<IElmerioValue?> Execute(params IElmerioValue?[] args)
        {
            // Default is no cancellation and a ten-second timeout.
            return Execute(args.ToArray(), CancellationToken.None, TimeSpan.FromSeconds(10));
        }

        public Task<IElmerioValue?> Execute(Action<ClientNodeState> executionStateCallback)
        {
            return Execute(Array.Empty<IElmerioValue>(), CancellationToken.None, TimeSpan.FromSeconds(10), executionStateCallback);
        }

        public Task<IElmerioValue?> Execute(IReadOnlyList<IElmerioValue?> args, CancellationToken token, TimeSpan timeout, Action<ClientNodeState>? executionStateCallback = null)
        {
            if (Type != NodeType.Function)
            {
                throw new InvalidOperationException("Execute called on non function node");
            }

            // The returned task completes when the server reports the result, or faults on timeout
            // or a reported error.
            return _executingFunctionsTracker.RequestFunctionExecution(this, args, timeout, token, executionStateCallback);
        }

        public override string ToString()
        {
            return $"{Thing.Name} -> {Name} [{Type}:{Value}]";
        }
    }
}
