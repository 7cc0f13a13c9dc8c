/*
 * Handles an SDP-answer RPC call by giving the phone's answer task to Ok unawaited, so Ok turns
 * its completion into the response.
 */
using System.Text.Json.Serialization;


namespace RalteRex.Remote.Sessions;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record class SdpAnswerRequest(
    long Id,
    SdpAnswerParams Params
) : RpcRequest (
    Id
) {
    public override Task<RpcResponse> HandleAsync(
        IPhoneRpc rpc
    ) =>
        Ok(
            rpc.SdpAnswerAsync(
                Params
            )
        );
}
