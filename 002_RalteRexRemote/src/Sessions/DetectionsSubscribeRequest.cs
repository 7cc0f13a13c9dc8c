/*
 * Reads a detections-subscribe RPC call, awaits the phone's subscription result, and hands it to
 * Json with its RemoteJson.Default entry to form the response.
 */
using System.Text.Json.Serialization;


namespace RalteRex.Remote.Sessions;

/// <summary>
/// Deserialization fails if the incoming JSON has any property not mapped to Id or Params.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record class DetectionsSubscribeRequest(
    long Id,
    DetectionsSubscribeParams Params
) : RpcRequest (
    Id
) {
    public override async Task<RpcResponse> HandleAsync(
        IPhoneRpc rpc
    ) {
        var result = await rpc.SubscribeDetectionsAsync(
            Params
        );

        return Json(
            result,
            RemoteJson.Default.DetectionsSubscribeResult
        );
    }
}
