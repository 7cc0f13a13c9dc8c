/*
 * Reads an events-list RPC call, awaits the phone's event page, and hands it to Json with its
 * RemoteJson.Default entry.
 */
using System.Text.Json.Serialization;


namespace RalteRex.Remote.Sessions;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record class EventsListRequest(
    long Id,
    EventsListParams? Params = null
) : RpcRequest (
    Id
) {
    public override async Task<RpcResponse> HandleAsync(
        IPhoneRpc rpc
    ) {
        // A call that omits params still lists events, using default-constructed EventsListParams.
        var result = await rpc.ListEventsAsync(
            Params ??
            new EventsListParams()
        );

        return Json(
            result,
            RemoteJson.Default.EventPageResult
        );
    }
}
