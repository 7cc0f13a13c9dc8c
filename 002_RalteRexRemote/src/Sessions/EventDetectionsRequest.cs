/*
 * Handles an event-detections RPC call by passing its event parameters to the phone and returning
 * the phone's response task directly.
 */
using System.Text.Json.Serialization;


namespace RalteRex.Remote.Sessions;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record class EventDetectionsRequest(
    long Id,
    EventParams Params
) : RpcRequest (
    Id
) {
    public override Task<RpcResponse> HandleAsync(
        IPhoneRpc rpc
    ) =>
        rpc.EventDetectionsAsync(
            Params
        );
}
