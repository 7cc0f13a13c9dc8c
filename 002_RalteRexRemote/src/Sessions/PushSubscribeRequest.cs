/*
 * Forwards its Params to IPhoneRpc.PushSubscribeAsync and wraps the task with the base Ok helper.
 */
using System.Text.Json.Serialization;

namespace RalteRex.Remote.Sessions;

/// <summary>
/// Unknown JSON members make deserialization throw instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record PushSubscribeRequest(long Id, PushSubscribeParams Params) : RpcRequest(Id)
{
    public override Task<RpcResponse> HandleAsync(IPhoneRpc rpc) => Ok(rpc.PushSubscribeAsync(Params));
}
