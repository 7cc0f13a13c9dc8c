/*
 * Handles a stream-feedback RPC call, flagged chatty through IsChatty, by giving the phone's
 * feedback task to Ok unawaited, so Ok forms the response.
 */
using System.Text.Json.Serialization;


namespace RalteRex.Remote.Sessions;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record class StreamFeedbackRequest(
    long Id,
    StreamFeedbackParams Params
) : RpcRequest (
    Id
) {
    public override bool IsChatty =>
        true;

    public override Task<RpcResponse> HandleAsync(
        IPhoneRpc rpc
    ) =>
        Ok(
            rpc.FeedbackAsync(
                Params
            )
        );
}
