/*
 * Carries only the Id, calls PushUnsubscribeAsync and wraps the task with the Ok helper.
 */
using System.Text.Json.Serialization;

namespace RalteRex.Remote.Sessions;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record PushUnsubscribeRequest(long Id) : RpcRequest(Id)
{
    public override Task<RpcResponse> HandleAsync(IPhoneRpc rpc) => Ok(rpc.PushUnsubscribeAsync());
}
