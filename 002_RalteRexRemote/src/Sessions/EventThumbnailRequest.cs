/*
 * Handles an event-thumbnail RPC call, flagged chatty through IsChatty, by passing its event
 * parameters to the phone and returning the phone's task directly.
 */
using System.Text.Json.Serialization;


namespace RalteRex.Remote.Sessions;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record class EventThumbnailRequest(
    long Id,
    EventParams Params
) : RpcRequest (
    Id
) {
    public override bool IsChatty =>
        true;

    public override Task<RpcResponse> HandleAsync(
        IPhoneRpc rpc
    ) =>
        rpc.EventThumbnailAsync(
            Params
        );
}
