/*
 * Reply variants a handler returns: JSON text, typed bytes, or a file range; RpcError is an
 * exception carrying a message.
 */
namespace RalteRex.Remote.Sessions;

internal abstract record RpcResponse;

internal sealed record JsonReply(string Json) : RpcResponse;

internal sealed record BytesReply(byte[] Data, string Type) : RpcResponse;

internal sealed record FileReply(string Path, long Offset, long MaxBytes, string Type) : RpcResponse;

internal sealed class RpcError(string message) : Exception(message);
