/*
 * Handles a stream-close RPC call by giving the phone's close task for the camera to Ok unawaited,
 * so Ok forms the response.
 */
using System.Text.Json.Serialization;


namespace RalteRex.Remote.Sessions;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record class StreamCloseRequest(
    long Id,
    CameraParams Params
) : RpcRequest (
    Id
) {
    public override Task<RpcResponse> HandleAsync(
        IPhoneRpc rpc
    ) =>
        Ok(
            rpc.CloseStreamAsync(
                Params
            )
        );
}
