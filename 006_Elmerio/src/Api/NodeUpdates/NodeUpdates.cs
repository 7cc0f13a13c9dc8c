/*
 * Carries the per-node items exchanged in node update packets. A function request names a node, a
 * function id and its argument values. A function response repeats the node and function id and
 * adds a success flag, a return value and error text. An update result pairs a node id with a
 * DeviceNodeUpdateResult. All of these are immutable MessagePack objects keyed by integer
 * position.
 */
using Elmerio.Value;
using System.Collections.Generic;
using MessagePack;
using Elmerio.Api.Enums;
using Elmerio.Node;

namespace Elmerio.Api.NodeUpdates
{
    [MessagePackObject]
    public class DeviceNodeUpdateResult
    {
        public DeviceNodeUpdateResult(DeviceNodeUpdateResultType resultType, string errorMessage = null)
        {
            ResultType = resultType;
            ErrorMessage = errorMessage;
        }

        [Key(0)]
        public DeviceNodeUpdateResultType ResultType { get; }

        [Key(1)]
        public string ErrorMessage { get; }

        /// <summary>
        /// Success prints only the result type name. Any other type appends the message after a
        /// colon, so a null message yields the name followed by ": " and nothing after it.
        /// </summary>
        public override string ToString()
        {
            return ResultType == DeviceNodeUpdateResultType.Success ? ResultType.ToString() : $"{ResultType}: {ErrorMessage}";
        }
    }

    [MessagePackObject]
    public class FunctionExecutionRequestItem
    {
        public FunctionExecutionRequestItem(NodeId nodeId, uint functionId, IReadOnlyList<IElmerioValue> arguments)
        {
            NodeId = nodeId;
            FunctionId = functionId;
            Arguments = arguments;
        }

        [Key(0)]
        public NodeId NodeId { get; }

        [Key(1)]
        public uint FunctionId { get; }

        [Key(2)]
        public IReadOnlyList<IElmerioValue> Arguments { get; }
    }

    [MessagePackObject]
    public class FunctionExecutionResponseItem
    {
        /// <summary>
        /// The flags and values are independent: nothing here ties IsSuccess to a null error
        /// message or to a present return value.
        /// </summary>
        public FunctionExecutionResponseItem(NodeId nodeId, uint functionId, bool isSuccess, IElmerioValue returnValue, string errorMessage)
        {
            NodeId = nodeId;
            FunctionId = functionId;
            IsSuccess = isSuccess;
            ReturnValue = returnValue;
            ErrorMessage = errorMessage;
        }

        [Key(0)]
        public NodeId NodeId { get; }

        [Key(1)]
        public uint FunctionId { get; }

        [Key(2)]
        public bool IsSuccess { get; }

        [Key(3)]
        public IElmerioValue ReturnValue { get; }

        [Key(4)]
        public string ErrorMessage { get; }
    }

    [MessagePackObject]
    public class NodeUpdateResulItem
    {
        public NodeUpdateResulItem(NodeId nodeId, DeviceNodeUpdateResult result)
        {
            NodeId = nodeId;
            Result = result;
        }

        [Key(0)]
        public NodeId NodeId { get; }

        [Key(1)]
        public DeviceNodeUpdateResult Result { get; }
    }
}
